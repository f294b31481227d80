/*
 * Reads the definitions of stored database queries named in an XML file and cuts each one down to
 * its core SELECT text for export. InitQuery must run first to fill the static QueryTypes map,
 * because the constructor converts its type name to an id through it. Create opens a connection,
 * keeps it in the static sqlConnection and builds one object per Query element. Each constructor
 * uses that open connection to fetch the definition with sp_helptext, strips comments and encoded
 * line breaks, and keeps the part from the first select up to the next return. WriteToXML sends
 * the parameters to one writer and the query itself to another.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace FillCustomQueryTableCL
{
    public class Query
    {
        /// <summary>
        /// The constructor has no connection of its own and runs its command on this field, so it
        /// needs the field open, as it is inside Create's using block.
        /// </summary>
        protected static SqlConnection sqlConnection = null;
        private string name;
        private int type;
        private string text;

        /// <summary>
        /// Parameters exported by WriteToXML; Query itself never adds to this list.
        /// </summary>
        protected List<Parameter> Parameters = new List<Parameter>();
        public static readonly string GetQueryTypes = "SELECT\t" +
                                               "[PK Query Type ID],    " +
                                               "[Query Type Visible Name] " +
                                          "FROM [Query Type]";

        /// <summary>
        /// Maps query type visible names to database ids; filled once by InitQuery.
        /// </summary>
        protected static Dictionary<string, int> QueryTypes =
            new Dictionary<string, int>();

        public int Type
        {
            get { return type; }
            set { type = value; }
        }
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        public static void InitQuery(string connectionString)
        {
            // Loads only while empty, and duplicate visible names make Add throw
            // ArgumentException; the connection is stored in the shared static field and disposed
            // at the end of the block.
            if (QueryTypes.Count == 0)
            {
                using (sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    using (SqlCommand sc = new SqlCommand("", sqlConnection))
                    {
                        sc.CommandText = GetQueryTypes;
                        using (SqlDataReader reader = sc.ExecuteReader())
                        {
                            while (reader.Read())
                                QueryTypes.Add((string)reader["Query Type Visible Name"],
                                (int)reader["PK Query Type ID"]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps an SQL type name to a label, e.g. "nvarchar" gives "Text"; any name not listed,
        /// including a differently cased one, gives "Unknown".
        /// </summary>
        protected string GetTypeFromSQLType(string typeName)
        {
            switch (typeName)
            {
                case "int":
                    return "Integer";
                case "datetime":
                    return "Date";
                case "nvarchar":
                    return "Text";
                case "float":
                    return "Rational";
                case "xml":
                    return "Xml";
                default:
                    return "Unknown";
            }
        }

        public static Dictionary<string, Query> Create(string connectionString, string fileName)
        {
            Dictionary<string, Query> queryList = new Dictionary<string, Query>();
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(fileName);
            XmlNodeList queryNodeList = xDoc.GetElementsByTagName("Query");

            // The connection stays open for the whole loop because each constructor below runs its
            // own command on it through the static field.
            using (sqlConnection = new SqlConnection(connectionString))
            {
                sqlConnection.Open();
                foreach (XmlNode node in queryNodeList)
                {
                    // A missing Type or Name attribute yields a null node and a
                    // NullReferenceException; a repeated name makes Add throw ArgumentException.
                    string type = node.Attributes["Type"].InnerText;
                    string name = node.Attributes["Name"].InnerText;
                    // Type strings not listed here fall back to OtherQuery.
                    switch (type)
                    {
                        case "Consistency Check":
                            queryList.Add(name, new ConsistencyCheckQuery(name));
                            break;
                        case "Entry Filter":
                            queryList.Add(name, new EntryFilterQuery(name));
                            break;
                        case "Preselection List":
                            queryList.Add(name, new PreselectionListQuery(name));
                            break;
                        case "Query":
                            queryList.Add(name, new QueryQuery(name));
                            break;
                        case "Statistics":
                            queryList.Add(name, new StatisticsQuery(name));
                            break;
                        case "Preselection Filter":
                            queryList.Add(name, new PreselectionFilterQuery(name));
                            break;
                        case "RAN Autogeneration":
                            queryList.Add(name, new RANSP(name));
                            break;
                        default:
                            queryList.Add(name, new OtherQuery(name));
                            break;

                    }
                }
            }

            return queryList;
        }


        protected Query(string name, string type)
        {
            this.name = name;
            // Throws KeyNotFoundException unless InitQuery has loaded this type name.
            this.type = QueryTypes[type];
            StringBuilder stringBuilder = new StringBuilder();

            using (SqlCommand sc = new SqlCommand("", sqlConnection))
            {
                // sp_helptext returns the object's definition as rows of text, which are joined
                // back with line breaks.
                sc.CommandText = "sp_helptext @objname";
                // A null name is sent as DBNull.
                sc.Parameters.AddWithValue("@objname", (object)this.name ?? DBNull.Value);

                using (SqlDataReader sr = sc.ExecuteReader())
                {
                    while (sr.Read())
                        stringBuilder.AppendLine((string)sr[0]);
                }
            }

            // Comments are removed before extraction so that a commented-out begin, select or
            // return cannot be matched by GetQuery.
            stringBuilder = RemoveComments(stringBuilder);
            // Encoded CR LF and tab entities become spaces; doubled line breaks are then collapsed
            // in a single pass, so three in a row become two.
            stringBuilder.Replace("&#xD;&#xA;", " ");
            stringBuilder.Replace("&#x9;", " ");
            stringBuilder.Replace("\r\n\r\n", "\r\n");
            this.text = GetQuery(stringBuilder.ToString());
        }

        /// <summary>
        /// Does nothing here; a derived query type may override it.
        /// </summary>
        protected virtual void PreCorrectParameters(SqlDataReader reader)
        {
        }

        protected virtual void CorrectParameters()
        {
        }

        public void WriteToXML(XmlWriter query, XmlWriter parameters)
        {
            // Parameters go to their own writer before the Query element is written, so the caller
            // chooses separate outputs for the two.
            foreach (Parameter p in Parameters)
                p.WriteToXML(parameters);

            query.WriteStartElement("Query");
            query.WriteAttributeString("QueryName", name);
            query.WriteAttributeString("QueryText", text);
            query.WriteAttributeString("QueryType", type.ToString());
            query.WriteEndElement();
        }



        /// <summary>
        /// Requires "begin", then "select", then a later "return", matched case-insensitively under
        /// the current culture; if any is absent, IndexOf returns -1 and Substring throws. For
        /// example, "AS BEGIN SELECT a FROM t RETURN END" yields "SELECT a FROM t " with its
        /// trailing space.
        /// </summary>
        protected virtual string GetQuery(string inputQuery)
        {

            string retString = inputQuery;
            retString = retString.Substring(retString.IndexOf("begin", StringComparison.CurrentCultureIgnoreCase));
            int startQuery = retString.IndexOf("select", StringComparison.CurrentCultureIgnoreCase);
            int stopQuery = retString.IndexOf("return", startQuery, StringComparison.CurrentCultureIgnoreCase);
            retString = retString.Substring(startQuery, stopQuery - startQuery);
            return retString;
        }

        private StringBuilder RemoveComments(StringBuilder str)
        {
            StringBuilder resultStr = new StringBuilder();
            bool blockComment = false;
            bool inlineComment = false;

            for (int i = 0; i < str.Length; i++)
            {
                if (!inlineComment && !blockComment && str[i] == '/' && str[i + 1] == '*')
                    blockComment = true;
                if (!inlineComment && !blockComment && str[i] == '-' && str[i + 1] == '-')
                    inlineComment = true;

                if (!blockComment && !inlineComment)
                    resultStr.Append(str[i]);

                // A line comment ends only at a CR LF pair; a bare LF keeps it open.
                if (inlineComment && (i - 1) >= 0 && str[i] == '\n' && str[i - 1] == '\r')
                    inlineComment = false;

                if (blockComment && (i - 1) >= 0 && str[i] == '/' && str[i - 1] == '*')
                    blockComment = false;
            }

            return resultStr;
        }

        /// <summary>
        /// Linear search returning the index of the first parameter whose Name matches exactly and
        /// case-sensitively, or -1 if none does.
        /// </summary>
        private int FindParamByName(string paramName)
        {
            for (int i = 0; i < Parameters.Count; i++)
                if (Parameters[i].Name == paramName)
                    return i;
            return -1;
        }

    }
}
