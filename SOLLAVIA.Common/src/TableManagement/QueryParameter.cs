using System;
using System.Collections.Generic;
using System.Data;

namespace SOLLAVIA.Common.TableManagement
{
    public class QueryParameter:DBObject
    {
        // All possible parameter types.
        public enum QueryParameterType
        {
            Unknown = 0, //parameter will be discovered during save, if Query is chosen - relatedQuery field must be not null, otherwise - table and name must be not null
            Lookup, // from LookupItems table with name = name
            LookupFromTable, // from LookupItems table with name = name
            LookupFromQuery, // from LookupItems table with name = name
            DatesRangeStartDate, // Dates Range Start Date text boxt
            DatesRangeEndDate, // Dates Range End Date text boxt
            PrimaryKey, // Number, NOT NULL, PK
            Text, // Text, Memo
            Integer, // Number
            Rational, // Currency, Float, Number double
            Date, // date
            PreselectedFacility, // chosen by user in facility drop-down
            PreselectedDepartment,// chosen by user in department drop-down
            UserID, // authomatically from authorization
            Xml, // Don't pass parameters, using no-parameter web-methods
            Bit,
            ContextID,
            YearDropDown,
            MonthDropDown,
            WeekDropDown,
        }
        // QueryParameterTypeName, Visible name, flag whether typr is visible on QyeryInput Page
        public class QueryParameterTypeData:DBTypeObject
        {
            #region Properties

            /// <summary>
            /// Returns the type of the parameter.
            /// </summary>
            public QueryParameterType Type
            {
                get
                {
                    return (QueryParameterType)Enum.Parse(typeof(QueryParameterType), name);
                }
            }

            /// <summary>
            /// Returns bool indigating whether parameter is used for query or report filter.
            /// </summary>
            public bool ParameterTypeForFilters
            {
                get
                {
                    bool result = false;
                    if (Type == QueryParameterType.Unknown
                        || Type == QueryParameterType.LookupFromQuery
                        || Type == QueryParameterType.DatesRangeStartDate
                        || Type == QueryParameterType.DatesRangeEndDate
                        || Type == QueryParameterType.PreselectedFacility
                        || Type == QueryParameterType.PreselectedDepartment
                        || Type == QueryParameterType.UserID)
                    {
                        result = true;
                    }
                    return result;
                }
            }

            /// <summary>
            /// Returns bool indigating whether parameter is used for other purposes than filters.
            /// </summary>
            public bool ParameterTypeForOthers
            {
                get
                {
                    bool result = false;
                    if (Type == QueryParameterType.Unknown
                        || Type == QueryParameterType.Date
                        || Type == QueryParameterType.Integer
                        || Type == QueryParameterType.Lookup
                        || Type == QueryParameterType.PrimaryKey
                        || Type == QueryParameterType.Rational
                        || Type == QueryParameterType.Text
                        || Type == QueryParameterType.UserID
                        || Type == QueryParameterType.Xml)
                    {
                        result = true;
                    }
                    return result;
                }
            }
            #endregion

            #region Constructors
            /// <summary>
            /// Default constructor initializes fields to default state.
            /// </summary>
            public QueryParameterTypeData() { }
            /// <summary>
            /// This constructor initializes fields from given DataRecord.
            /// </summary>
            /// <param name="record">Database record provides fields initial values.</param>
            public QueryParameterTypeData(IDataRecord record)
            {
                id = (int)record["PK Query Parameter Type ID"];
                name = record["Query Parameter Type Name"].ToString();
                visibleName = record["Query Parameter Type Visible Name"].ToString();
            }
            #endregion
        }

        #region Fields

        private static Dictionary<string, QueryParameterTypeData> queryParameterTypesDictionary;
        private string visibleName;
        private Table table;
        private Query relatedQuery;
        private int order;
        private QueryParameterType type = QueryParameterType.Unknown;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the dictionary of all known parameter types.
        /// </summary>
        public static Dictionary<string, QueryParameterTypeData> QueryParameterTypesDictionary
        {
            get { return queryParameterTypesDictionary; }
            set { queryParameterTypesDictionary = value; }
        }

        /// <summary>
        /// Gets or sets the visible name of the parameter.
        /// </summary>
        public string VisibleName
        {
            get { return visibleName; }
            set { visibleName = value; }
        }

        /// <summary>
        /// Gets or sets the type of the parameter.
        /// </summary>
        public QueryParameterType Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// Returns the type data of the parameter.
        /// </summary>
        public QueryParameterTypeData TypeData
        {
            get { return queryParameterTypesDictionary[TypeText]; }
        }

        /// <summary>
        /// Gets or sets the visible name of the parameter type.
        /// </summary>
        public string TypeText
        {
            get
            {
                string result = string.Empty;
                foreach (KeyValuePair<string, QueryParameterTypeData> pair in queryParameterTypesDictionary)
                {
                    if (pair.Value.Type == type)
                    {
                        result = pair.Value.VisibleName;
                        break;
                    }
                }
                return result;
            }
            set
            {
                type = queryParameterTypesDictionary[value].Type;
            }
        }

        /// <summary>
        /// Gets or sets the table the parameter refers to.
        /// </summary>
        public Table Table
        {
            get { return table; }
            set { table = value; }
        }

        /// <summary>
        /// Gets or sets the query the parameter refers to.
        /// </summary>
        public Query RelatedQuery
        {
            get { return relatedQuery; }
            set { relatedQuery = value; }
        }

        /// <summary>
        /// Gets or sets the order of the parameter.
        /// </summary>
        public int Order
        {
            get { return order; }
            set { order = value; }
        }

        /// <summary>
        /// Returns the name of the related query, or of the table if there is no related query.
        /// </summary>
        public string DBObjectName
        {
            get
            {
                string result = string.Empty;
                if (relatedQuery != null)
                {
                    result = relatedQuery.Name;
                }
                else if (table != null)
                {
                    result = table.Name;
                }
                return result;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor initializes fields to default state.
        /// </summary>
        public QueryParameter() { }

        /// <summary>
        /// This constructor initializes fields from given DataRecord.
        /// </summary>
        /// <param name="record">Database record provides fields initial values.</param>
        public QueryParameter(IDataRecord record)
        {
            id = (int)record["PK Query Parameter ID"];
            name = record["Query Parameter Name"].ToString();
            type = (QueryParameterType)Enum.Parse(typeof(QueryParameterType), record["Query Parameter Type Name"].ToString());
            if (!(record["FK Table ID"] is DBNull))
            {
                table = new Table();
                table.ID = (int)record["FK Table ID"];
            }
            if (!(record["FK Related Query ID"] is DBNull))
            {
                relatedQuery = new Query();
                relatedQuery.ID = (int)record["FK Related Query ID"];
            }
            order = (int)record["Order"];
            visibleName = record["Visible Name"].ToString();
        }

        #endregion
    }
}
