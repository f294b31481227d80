using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace SOLLAVIA.Common.TableManagement
{
    /// <summary>
    /// Defines [Query Definition] - queries and commands of arbitrary Transact SQL.
    /// </summary>
    public class Query : DBObject
    {
        #region Enum CustomizationType
        /// <summary>
        /// Defines all available customization types.
        /// </summary>
        /// <remarks>
        /// How to add a new customization type?
        /// <para>There are some steps to do :</para>
        /// <list type="bullet">
        /// <item>
        /// Add new [Query Type] record in DB.
        /// </item>
        /// <item>
        /// Here create a new CustomizationType enum member and associate the type to it. OR
        /// You can fit the new type (and new forms, if there are any in the [Query Type]) to some already bulit customization types.
        /// For example - every consistency check is CustomizationType.ConsistencyCheck, every query is of type CustomizationType.Query and so on.
        /// Same makes the new type, if you do not need any new forms on the reporting page.
        /// (Like CustomizationType.ConsistencyCheck has one form, where the center has to choose if the check should be executed, or not. 
        /// CustomizationType.ListWithFilter has three forms for a list with preselection, so on.)
        /// </item>
        /// </list>
        /// </remarks>
        public enum CustomizationType
        {
            /// <summary>
            /// The report is some kind of randool, which may be performed, or "initialized" in later context.
            /// </summary>
            ListWithFilter,
            /// <summary>
            /// The report has no preselection or sorters, but the user may fill some data (select vision fields, selection criterias...).
            /// </summary>
            QueryReport,
            /// <summary>
            /// The report has no preselection or sorters, but the user may fill some data (selection criterias...).
            /// </summary>
            StatisticsReport,
            /// <summary>
            /// The report is some kind of consistency check,  may be performed, or "initialized" in later context.
            /// </summary>
            ConsistencyCheck,
            /// <summary>
            /// The report is some kind of entry filter,  which performs informationto the user, or some actions, before saving the record.
            /// </summary>
            EntryFilter,
            /// <summary>
            /// Represents the Run EN RAN auto generation
            /// </summary>
            RanAutogeneration
        }
        #endregion Enum CustomizationType

        #region Enum QueryType
        /// <summary>
        /// Defines all available query types.
        /// <para>
        /// The query type is very important, as it is essencial part of the query's execution and main defining factor of the visual part connected with the query.
        /// The query's visual appearance is defined with CustomizationType, depending on the type of the query.
        /// </para>
        /// </summary>
        /// <remarks>
        /// How to add a new query type?
        /// <para>There are some steps to do :</para>
        /// <list type="bullet">
        /// <item>
        /// Add new [Query Type] record in DB.
        /// </item>
        /// <item>
        /// Here create a new QueryType enum member and associate the type to it. OR
        /// You can fit the new type to some already bulit types, which are related with the GUI logic - For example - every consistency check is ConsistencyCheck, every query is of type Query and so on.
        /// </item>
        /// </list>
        /// </remarks>
        public enum QueryType
        {
            /// <summary>
            /// See section ConsistencyChecks.
            /// </summary>
            ConsistencyCheck,

            /// <summary>
            /// See section EntryFilters.
            /// </summary>
            EntryFilter,
            /// <summary>
            /// See section PreselectionQuery.
            /// </summary>
            PreselectionFilter,
            /// <summary>
            /// See section ListsManagement.
            /// </summary>
            PreselectionList,
            /// <summary>
            /// Other is actually a part of the PreselectionList type, but with some subtle differences - 
            /// the other type is used to provide Run EN RAN's properties' filters.
            /// </summary>
            Other,
            /// <summary>
            /// See section QueriesManagement.
            /// </summary>
            Query,
            /// <summary>
            /// See section StatisticalReporting.
            /// </summary>
            Statistics,

            /// <summary>
            /// The Run EN RAN auto generation
            /// </summary>
            RanAutogeneration
        } 
        #endregion

        /// <summary>
        /// Defines [Query Type]. 
        /// </summary>
        /// <remarks>
        /// How to add a new query type?
        /// <para>There are some steps to do :</para>
        /// <list type="bullet">
        /// <item>
        /// Add new [Query Type] record in DB.
        /// </item>
        /// </list>
        /// </remarks>
        public class QueryTypeData : DBTypeObject
        {
            /// <summary>
            /// Defines the query type, defined in [Query Type].
            /// </summary>
            public QueryType Type
            {
                // Enum.Parse is case-sensitive and throws ArgumentException when the stored name
                // has no matching QueryType member.
                get { return (QueryType)Enum.Parse(typeof(QueryType), name); }
            }

            /// <summary>
            /// Initializes a new instance.
            /// </summary>
            public QueryTypeData() { }

            /// <summary>
            /// Initializes a new instance.
            /// </summary>
            /// <param name="record">The [Query Type] record from the IDataRecord.</param>
            public QueryTypeData(IDataRecord record)
            {
                id = (int)record["PK Query Type ID"];
                name = record["Query Type Name"].ToString();
                visibleName = record["Query Type Visible Name"].ToString();
            }
        }

        #region Query-QueryType Associated Methods

        /// <summary>
        /// Returns the QueryTypeData from the given query type.
        /// </summary>
        /// <param name="type">The query type.</param>
        public static Query.QueryTypeData GetQueryTypeDataByQueryType(Query.QueryType type)
        {
            Query.QueryTypeData queryTypeData = null;
            // The first match is returned. If no entry has the type, the result is null.
            foreach (KeyValuePair<string, Query.QueryTypeData> kvp in queryTypesDictionary)
                if (kvp.Value.Type == type) { queryTypeData = kvp.Value; break; }
            return queryTypeData;
        }

        /// <summary>
        /// Maps the provided <see cref="CustomizationType">CustomizationType</see> to <see cref="QueryType">QueryType</see>.
        /// </summary>
        public static Query.QueryType GetQueryTypeByCustomizationType(Query.CustomizationType customizationType)
        {
            // PreselectionList is the fallback. No CustomizationType maps to PreselectionFilter or
            // Other.
            Query.QueryType queryType = Query.QueryType.PreselectionList;
            switch (customizationType)
            {
                case Query.CustomizationType.ConsistencyCheck:
                    queryType = Query.QueryType.ConsistencyCheck; break;
                case Query.CustomizationType.EntryFilter:
                    queryType = Query.QueryType.EntryFilter; break;
                case Query.CustomizationType.ListWithFilter:
                    queryType = Query.QueryType.PreselectionList; break;
                case Query.CustomizationType.QueryReport:
                    queryType = Query.QueryType.Query; break;
                case Query.CustomizationType.StatisticsReport:
                    queryType = Query.QueryType.Statistics; break;
                case Query.CustomizationType.RanAutogeneration:
                    queryType = Query.QueryType.RanAutogeneration; break;
            }
            return queryType;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a static dictionary, which stores all available query type data.
        /// </summary>
        public static Dictionary<string, QueryTypeData> QueryTypesDictionary
        {
            get { return queryTypesDictionary; }
            set { queryTypesDictionary = value; }
        }

        /// <summary>
        /// Gets or sets the Transact SQL query text.
        /// </summary>
        public string QueryText
        {
            get { return queryText; }
            set
            {
                queryText = value;
                // Variables are collected first so that the next call can exclude DECLAREd names.
                // Every assignment rebuilds NewParameterNames.
                List<string> queryVariables = GetVariablesFromQueryText(queryText);
                GetParametersFromQueryText(queryText, queryVariables);
            }
        }

        /// <summary>
        /// Ges or sets the compiled flag, which indicates if the syntax is valid.
        /// </summary>
        public bool Compiled
        {
            get { return compiled; }
            set { compiled = value; }
        }

        /// <summary>
        /// Gets or sets the query type.
        /// </summary>
        public QueryType Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// Gets the <see cref="QueryTypeData"/> from the current query type.
        /// </summary>
        public QueryTypeData TypeData
        {
            // The dictionary is indexed by TypeText, which returns VisibleName.
            // QueryTypesDictionary must therefore be keyed by visible name, or this throws
            // KeyNotFoundException.
            get { return queryTypesDictionary[TypeText]; }
        }

        /// <summary>
        /// Gets or sets the query type text (in QueryTypesDictionary), so it is more comfortable to set the query type.
        /// </summary>
        public string TypeText
        {
            get
            {
                string typeText = string.Empty;
                foreach (KeyValuePair<string, Query.QueryTypeData> kvp in queryTypesDictionary)
                    if (kvp.Value.Type == type) { typeText = kvp.Value.VisibleName; break; }
                return typeText;
            }
            // The value must be a key of QueryTypesDictionary, or KeyNotFoundException is thrown.
            set { type = queryTypesDictionary[value].Type; }
        }

        /// <summary>
        /// Determines if this query is a preselection or not.
        /// </summary>
        public bool QueryForFilters
        {
            get
            {
                bool result = false;
                if (type == QueryType.PreselectionFilter || type == QueryType.PreselectionList ||
                    type == QueryType.Query || type == QueryType.Statistics)
                {
                    result = true;
                }
                return result;
            }
        }

        /// <summary>
        /// Gets or sets the collection of the query parameters (defined in the Transact SQL query). 
        /// Dictionary contains a list of query parameters, where first is the SQL text name and second - the parameter type and the visible name.
        /// </summary>
        public Dictionary<string, QueryParameter> QueryParameters
        {
            get { return queryParameters; }
            set { queryParameters = value; }
        }

        /// <summary>
        /// Gets or sets the list of new parameters - cannot be placed into a dictionary, because duplicates are possible.
        /// </summary>
        public List<string> NewParameterNames
        {
            get { return newParameterNames; }
            set { newParameterNames = value; }
        }

        /// <summary>
        /// Gets all new parameters in XML format.
        /// </summary>
        public string NewParameterNamesInXml
        {
            get
            {
                // Every new parameter gets the TypeData ID and VisibleName of a default
                // QueryParameter. The real types are set elsewhere.
                QueryParameter queryParameter = new QueryParameter();
                // The single quotes make the XML usable as a SQL string literal.
                StringBuilder buffer = new StringBuilder("'<Parameters>");
                if (NewParameterNames.Count != 0)
                {
                    // Order is 1-based and follows the order the names were found in the query
                    // text. Names go into the attribute unescaped.
                    int order = 1;
                    foreach (string newParameterName in NewParameterNames)
                    {
                        buffer.AppendFormat(@"<Parameter Name=""{0}"" TypeID=""{1}"" Order=""{2}"" VisibleName=""{3}"" />",
                            newParameterName, queryParameter.TypeData.ID, order++, queryParameter.VisibleName);
                    }
                }
                buffer.Append("</Parameters>'");
                return buffer.ToString();
            }
        }

        /// <summary>
        /// Gets the name with parameters - if the query is parameterized it appends at the end "(param1... paramN)" to the name.
        /// </summary>
        public string QueryNameWithParameters
        {
            get
            {
                StringBuilder resultName = new StringBuilder(Name);
                // Only these three types get a parameter list: "Check" with parameters A and B
                // becomes "Check(A, B)", and with none it becomes "Check()". Other types return
                // Name unchanged.
                if (this.type == QueryType.ConsistencyCheck || this.type == QueryType.EntryFilter || this.type == QueryType.RanAutogeneration)
                {
                    resultName.Append("(");
                    if (QueryParameters != null && QueryParameters.Count != 0)
                    {
                        bool firstIteration = true;
                        foreach (KeyValuePair<string, QueryParameter> kvp in QueryParameters)
                        {
                            QueryParameter queryParameter = kvp.Value;
                            if (!firstIteration) resultName.Append(", ");
                            resultName.Append(queryParameter.VisibleName);
                            firstIteration = false;
                        }
                    }
                    resultName.Append(")");
                }
                return resultName.ToString();
            }
        }

        #region Query Parameters Methods

        /// <summary>
        /// Determines if the query parameters have changed.
        /// Used raltively fast algorithm.
        /// </summary>
        public bool ParametersChanged
        {
            // Names are compared as sets in both directions, so a change in order only is not a
            // change. The first difference found ends the search.
            get
            {
                bool result = false;

                // 
                // Test if the parameters are added
                // 
                foreach (string newParameterName in NewParameterNames)
                {
                    if (!queryParameters.ContainsKey(newParameterName))
                    {
                        result = true;
                        break;
                    }
                }

                // 
                // Test if the parameters are deleted
                // 
                if (!result)
                {
                    foreach (KeyValuePair<string, QueryParameter> kvp in QueryParameters)
                    {
                        if (!NewParameterNames.Contains(kvp.Key))
                        {
                            result = true; break;
                        }
                    }
                }

                return result;
            }
        }
        #endregion Query Parameters Methods

        #endregion Properties

        #region Variables

        /// <summary>
        /// See <see cref="Query.QueryText"/>.
        /// </summary>
        private string queryText;
        /// <summary>
        /// See <see cref="Query.Compiled"/>.
        /// </summary>
        private bool compiled = false;
        /// <summary>
        /// See <see cref="Query.Type"/>.
        /// </summary>
        private QueryType type;

        /// <summary>
        /// See <see cref="Query.QueryTypesDictionary"/>.
        /// </summary>
        private static Dictionary<string, QueryTypeData> queryTypesDictionary;

        /// <summary>
        /// See <see cref="Query.QueryParameters"/>.
        /// </summary>
        private Dictionary<string, QueryParameter> queryParameters = new Dictionary<string, QueryParameter>();

        /// <summary>
        /// See <see cref="Query.NewParameterNames"/>.
        /// </summary>
        private List<string> newParameterNames = new List<string>();
        #endregion

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public Query() { }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="record">The [Query Definition] record from the IDataRecord.</param>
        public Query(IDataRecord record)
        {
            // queryText is set through the field, not the property, so NewParameterNames stays
            // empty until QueryText is assigned.
            this.id = (int)record["PK Query ID"];
            this.name = record["Query Name"].ToString();
            this.queryText = record["Query Text"].ToString();
            // The Compiled column is read as a byte, and any non-zero value means true.
            this.compiled = ((byte)record["Compiled"] == 0 ? false : true);
            // The type comes from the type name column. A name with no QueryType member makes
            // Enum.Parse throw.
            this.type = (QueryType)Enum.Parse(typeof(QueryType), record["Query Type Name"].ToString());
        }

        /// <summary>
        /// Gets all query variables defined as Transact-SQL variables in the Query's DECLARE section.
        /// </summary>
        /// <param name="queryText">The Transact-SQL query text.</param>
        private List<string> GetVariablesFromQueryText(string queryText)
        {
            List<string> variables = new List<string>();
            char[] splitter = { '\n' };
            // This reads the QueryText property, not the parameter. It is the same value when
            // called from the setter.
            string[] lines = QueryText.Split(splitter);
            foreach (string line in lines)
            {
                // Only lines containing "DECLARE", in any case, are scanned.
                if (line.ToUpperInvariant().Contains("DECLARE"))
                {
                    List<string> names = GetAtMarkedNamesFromString(line);
                    variables.AddRange(names);
                }
            }
            return variables;
        }

        /// <summary>
        /// Finds all parameters declared in the query, that are not defined in DECLARE section - for example expression in WHERE clause.
        /// The parameters are stored in the list newParameterNames.
        /// </summary>
        /// <param name="queryText">The Transact-SQL query text.</param>
        /// <param name="queryVariables">The Transact-SQL query variables (with varchar, int etc.).</param>
        private void GetParametersFromQueryText(string queryText, List<string> queryVariables)
        {
            newParameterNames.Clear();
            // Splitting on "@@" leaves system names such as "@@ROWCOUNT" as "ROWCOUNT" with no
            // '@', so they are never taken as parameters.
            string[] queryFraghments = queryText.Split(new string[] { "@@" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string fragment in queryFraghments)
            {
                List<string> marks = GetAtMarkedNamesFromString(fragment);
                foreach (string mark in marks)
                {
                    // Each name is kept once, in first-seen order, and DECLAREd variables are
                    // excluded.
                    if (!queryVariables.Contains(mark) && !newParameterNames.Contains(mark))
                    {
                        newParameterNames.Add(mark);
                    }
                }
            }
        }

        /// <summary>
        /// Extracts all words paded with "@" from the given string - idealy from query text.
        /// </summary>
        /// <param name="text">The query, or other text.</param>
        private List<string> GetAtMarkedNamesFromString(string text)
        {
            List<string> MarkedNames = new List<string>();
            char[] firstSplitter = { '@' };
            string[] strings = text.Split(firstSplitter);
            if (strings.Length > 1)
            {
                // Index 0 is the text before the first '@', so scanning starts at 1.
                for (int i = 1; i < strings.Length; i++)
                {
                    int endPosition = 0;
                    for (int j = 0; j < strings[i].Length; j++)
                    {
                        // A name ends at the first character that is not a letter, digit or
                        // underscore. "x=@Id AND y=@Name_2" gives "Id" and "Name_2".
                        if (!char.IsLetterOrDigit(strings[i], j) && strings[i][j] != '_') { endPosition = j; break; }
                        else if (j == strings[i].Length - 1) endPosition = j + 1;
                    }
                    // An '@' followed by a non-letter, or by nothing at all, gives endPosition 0
                    // and is skipped.
                    if (endPosition != 0)
                    {
                        string newName = strings[i].Substring(0, endPosition);
                        if (!MarkedNames.Contains(newName)) MarkedNames.Add(newName);
                    }
                }
            }
            return MarkedNames;
        }
    }
}
