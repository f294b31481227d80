/*
 * Describes one input parameter of a stored query and writes it out as XML. InitParameter must run
 * first: it fills the shared static ParameterTypes map from type name to database id, and every
 * constructor or setter that takes a type by name looks the id up there. A parameter is built
 * either from explicit values or from the current row of a data reader. In the data reader case,
 * the type is inferred from the visible name and from whether a related query is named. WriteToXML
 * then emits one Parameter element that carries the numeric type id.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Xml;

namespace FillCustomQueryTableCL
{
    //Параметры запросов
    public class Parameter
    {
        /// <summary>
        /// Fixed parameter names; USER_ID_NAME replaces the stored name of a parameter whose
        /// visible name is "User".
        /// </summary>
        public static readonly string START_DATE_NAME = "StartDate";
        public static readonly string END_DATE_NAME = "EndDate";
        public static readonly string USER_ID_NAME = "UserID";

        /// <summary>
        /// Column names read by the data reader constructor.
        /// </summary>
        public static readonly string TABLE_ID_FIELD = "TableID";
        public static readonly string ORDER_FIELD = "Order";
        public static readonly string PARAM_NAME_FIELD = "ParamName";
        public static readonly string QUERY_NAME_FIELD = "QueryName";
        public static readonly string RELATION_QUERY_NAME = "RelationQueryName";
        public static readonly string VISIBLE_NAME_FIELD = "VisibleName";
        /// <summary>
        /// Maps parameter type names to database ids; shared by all instances and filled once by
        /// InitParameter.
        /// </summary>
        public static Dictionary<string, int> ParameterTypes = new Dictionary<string, int>();

        protected string name;
        protected string visibleName;
        protected int type;
        /// <summary>
        /// -1 means no table: it is set when the column is null and it suppresses the TableID
        /// attribute in XML.
        /// </summary>
        protected int tableID;
        /// <summary>
        /// Null or empty means the parameter is not tied to another query.
        /// </summary>
        protected string relatedQueryName;
        protected int order;
        protected string queryName;
        private static readonly string GetParameterTypes = 
                        "SELECT     [PK Query Parameter Type ID],     " +
                               "[Query Parameter Type Name] " +
                               "FROM [Query Parameter Type] ";


        public static void InitParameter(string connectionString)
        {
            // Loading runs only while the map is empty, so later calls reuse it; a duplicate type
            // name in the table, or a stored row named DateRange, makes Add throw
            // ArgumentException.
            if (ParameterTypes.Count == 0)
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    using (SqlCommand sc = new SqlCommand("", sqlConnection))
                    {
                        sc.CommandText = GetParameterTypes;
                        using (SqlDataReader reader = sc.ExecuteReader())
                        {
                            while (reader.Read())
                                ParameterTypes.Add((string)reader["Query Parameter Type Name"], (int)reader["PK Query Parameter Type ID"]); 
                            // DateRange has no row of its own and is added with a fixed id after
                            // the rows are read, so the map is non-empty even when the table is
                            // empty.
                            ParameterTypes.Add("DateRange", 268435455);
                        }
                    }
                }
            }
        }

        public string TypeName
        {
            // Write-only: converts a type name to its id, and an unknown name throws
            // KeyNotFoundException.
            set { type = ParameterTypes[value]; }
        }

        public string QueryName
        {
            get { return queryName; }
            set { queryName = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string VisibleName
        {
            get { return visibleName; }
            set { visibleName = value; }
        }
        public int Type
        {
            get { return type; }
            set { type = value; }
        }
        public int TableID
        {
            get { return tableID; }
            set { tableID = value; }
        }
        public string RelatedQueryName
        {
            get { return relatedQueryName; }
            set { relatedQueryName = value; }
        }

        public int Order
        {
            get { return order; }
            set { order = value; }
        }

        public Parameter(string queryName, string name, string visibleName, int type, int tableID, string relatedQueryName, int order)
        {
            this.queryName = queryName;
            this.name = name;
            this.visibleName = visibleName;
            this.type = type;
            this.tableID = tableID;
            this.relatedQueryName = relatedQueryName;
            this.order = order;
        }

        /// <summary>
        /// Same as the first constructor, but resolves the type by name through ParameterTypes,
        /// which must already be loaded.
        /// </summary>
        public Parameter(string queryName, string name, string visibleName, string type, int tableID, string relatedQueryName, int order):
            this(queryName, name, visibleName, ParameterTypes[type], tableID, relatedQueryName, order)
        {
        }

        public Parameter(SqlDataReader reader)
        {
            // The visible name is read first because the type chosen below depends on it.
            VisibleName = (string)reader[VISIBLE_NAME_FIELD];

            // An empty relation name is stored as null, so the branch below picks LookupFromTable
            // and WriteToXML omits the attribute.
            if ((string)reader[RELATION_QUERY_NAME] == "")
                this.relatedQueryName = null;
            else
                this.relatedQueryName = (string)reader[RELATION_QUERY_NAME];

            if (reader[TABLE_ID_FIELD] == DBNull.Value)
                this.tableID = -1;
            else
                this.tableID = (int)reader[TABLE_ID_FIELD];
            this.order = (int)reader[ORDER_FIELD];
            this.name = (string)reader[PARAM_NAME_FIELD];

            // The type is chosen in this order: a visible name of "User" gives UserID and also
            // overwrites the name just read with "UserID"; "DatesRange" gives the added DateRange
            // entry; otherwise a null related query gives LookupFromTable and any other value
            // gives LookupFromQuery. Each key must be present in ParameterTypes, or
            // KeyNotFoundException is thrown.
            if (visibleName == "User")
            {
                this.type = ParameterTypes["UserID"];
                Name = USER_ID_NAME;
            }
            else if (visibleName == "DatesRange")
                this.type = ParameterTypes["DateRange"];
            else if (relatedQueryName == null)
                this.type = ParameterTypes["LookupFromTable"];
            else
                this.type = ParameterTypes["LookupFromQuery"];
        }

        /// <summary>
        /// Copies every field into a new plain Parameter through the first constructor.
        /// </summary>
        public virtual Parameter Clone()
        {
            return new Parameter(queryName, name, visibleName, type, tableID, relatedQueryName, order);
        }

        public void WriteToXML(XmlWriter xw)
        {
            xw.WriteStartElement("Parameter");
            xw.WriteAttributeString("QueryName", queryName);
            xw.WriteAttributeString("ParameterName", name);
            // The type is written as its numeric id, not its name.
            xw.WriteAttributeString("ParameterType", type.ToString());

            // The -1 sentinel is not exported, so the attribute is simply absent.
            if (tableID != -1)
                xw.WriteAttributeString("TableID", tableID.ToString());

            if (!String.IsNullOrEmpty(relatedQueryName))
                  xw.WriteAttributeString("RelatedQueryName", relatedQueryName);

            xw.WriteAttributeString("Order", order.ToString());
            xw.WriteAttributeString("VisibleName", visibleName);

            xw.WriteEndElement();
        }
    }
}
