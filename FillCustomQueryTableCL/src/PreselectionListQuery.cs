/*
 * Builds a query's parameter list by merging two row sets from one SQL batch: the mask filters
 * configured for the query (FromMask 0) in filter order, and the database parameters of the object
 * of that name (FromMask 1), keyed by parameter_id. Filters are walked in order and each one
 * consumes the next database parameter, a date range consuming two. With no filters, the database
 * parameters are used directly and the type becomes Other. PreCorrectParameters runs on each
 * filter row as it is read and CorrectParameters runs once at the end, so subclasses that empty
 * both keep the plain types.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace FillCustomQueryTableCL
{
    public class PreselectionListQuery : Query
    {
        /// <summary>
        /// Lower-cased, trimmed names of filter rows whose Visible On Form is 0. As a field
        /// initializer it exists before the constructors call LoadParameters, which fills it
        /// through PreCorrectParameters.
        /// </summary>
        private List<string> correctParameters = new List<string>();
        /// <summary>
        /// min and max collapse rows sharing a filter name and order. The database-parameter half
        /// reuses the same column positions, so its type name arrives in the RelatedQuery column.
        /// </summary>
        private readonly string GetParametersQuery = "SELECT " +
            "    0 FromMask, " +
            "    [Dynamic Mask Filter].[Dynamic Mask Filter Name] [Name], " +
            "    [Dynamic Mask Filter].[Order], " +
            "    min([Dynamic Mask Filter].[Query Name]) RelatedQuery, " +
            "    min([Dynamic Mask Filter].[FK Table ID]) RelatedTable, " +
            "    max([Dynamic Mask Filter].[Visible On Form]) [Visible On Form] " +
            "FROM [Dynamic Mask Filter] " +
            "    LEFT JOIN [Dynamic Mask] on [PK Dynamic Mask ID]=[FK Dynamic Mask ID] " +
            "    LEFT JOIN [Dynamic Mask Type] on [PK Dynamic Mask Type ID]=[FK Dynamic Mask Type ID] " +
            "WHERE [Dynamic Mask].[Query Name]='{0}' and [Use In Query]=1 " +
            "GROUP BY [Dynamic Mask Filter].[Dynamic Mask Filter Name], [Dynamic Mask Filter].[Order] " +
            "UNION " +
            "SELECT " +
            "    1 FromSys, sys.parameters.name [Name], sys.parameters.parameter_id, " +
            "    sys.types.name TypeName, null, null " +
            "FROM sys.parameters  " +
            "    LEFT JOIN sys.objects on sys.parameters.object_id=sys.objects.object_id  " +
            "    LEFT JOIN sys.types ON sys.parameters.user_type_id=sys.types.user_type_id  " +
            "WHERE sys.objects.name='{0}' " +
            "ORDER BY FromMask, [Dynamic Mask Filter].[Order] ";
        
        public PreselectionListQuery(string name) : base(name, QueryTypeName)
        {
            LoadParameters(GetParametersQuery);
        }

        /// <summary>
        /// The query passed in must return FromMask, Name, Order, RelatedQuery and RelatedTable,
        /// plus Visible On Form if PreCorrectParameters reads it.
        /// </summary>
        public PreselectionListQuery(string name, string queryTypeName, string getParametersQuery) : base(name, queryTypeName)
        {
            LoadParameters(getParametersQuery);
        }

        private void LoadParameters(string getParametersQuery)
        {
            using (SqlCommand command = new SqlCommand("", sqlConnection))
            {
                // Quotes are doubled because the name is placed inside SQL string literals.
                command.CommandText = String.Format(getParametersQuery, (Name ?? "").Replace("'", "''"));
                int userParameterCount = 0;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    var userParameters = new Dictionary<int, string[]>();
                    var systemParameters = new Dictionary<int, string[]>();
                    string relatedTable;
                    string queryName;
                    string typeName;
                    while (reader.Read())
                    {
                        if ((int)reader["FromMask"] == 0)
                        {
                            PreCorrectParameters(reader);
                            // Filters are numbered 1, 2, … in read order, which the ORDER BY makes
                            // filter order. This number, not the Order column, keys
                            // userParameters.
                            userParameterCount++;

                            // A null related table becomes "-1", which later rules out
                            // LookupFromTable and is parsed back into the int given to Parameter.
                            if (reader["RelatedTable"] != DBNull.Value)
                                relatedTable = reader["RelatedTable"].ToString();
                            else
                                relatedTable = "-1";

                            if (reader["RelatedQuery"] != DBNull.Value)
                                queryName = reader["RelatedQuery"].ToString();
                            else
                                queryName = "";

                            userParameters[userParameterCount] = new[] {(string) reader["Name"], queryName, relatedTable};
                        }
                        else
                        {
                            // Keyed by parameter_id, so the lookups by 1, 2, … below visit
                            // database parameters in declaration order.
                            systemParameters[(int) reader["Order"]] = new[] { (string)reader["Name"], (string)reader["RelatedQuery"] };
                        }
                    }
                    // Reused from here on as the parameter_id of the next database parameter to
                    // consume.
                    userParameterCount = 1;
                    if (userParameters.Count == 0)
                    {
                        // No filters configured: the query is retyped as Other and each database
                        // parameter is added with its own name as the visible name.
                        Type = QueryTypes["Other"];
                        for (int i = 1; i <= systemParameters.Count; ++i)
                            Parameters.Add(new Parameter(Name, systemParameters[i][0].Substring(1), systemParameters[i][0].Substring(1), GetTypeFromSQLType(systemParameters[i][1]), -1, "", i));
                    }
                    else
                    {
                        for (int i = 1; i <= userParameters.Count; ++i)
                        {
                            queryName = userParameters[i][1];
                            relatedTable = userParameters[i][2];
                            string visibleName = userParameters[i][0];

                            // The checks run in this order, so a DatesRange or User filter keeps
                            // its special type even when it also has a related query or table.
                            if (visibleName == "DatesRange")
                            {
                                typeName = "DatesRangeStartDate";
                                visibleName = "StartDate";
                            }
                            else if (visibleName == "User")
                                typeName = "UserID";
                            else if (queryName != "")
                                typeName = "LookupFromQuery";
                            else if (relatedTable != "-1")
                                typeName = "LookupFromTable";
                            else
                                typeName = GetTypeFromSQLType(systemParameters[userParameterCount][1]);

                            // Each filter takes the database parameter at the current position,
                            // whatever its name. With filters DatesRange and Facility and
                            // parameters @From, @To and @Fac, this gives StartDate from @From,
                            // EndDate from @To, then Facility from @Fac.
                            Parameters.Add(new Parameter(Name, systemParameters[userParameterCount][0].Substring(1), visibleName, typeName, int.Parse(relatedTable), queryName, userParameterCount));
                            userParameterCount++;
                            // A date range takes a second database parameter for its end date,
                            // sharing the filter's related query and table.
                            if (typeName == "DatesRangeStartDate")
                            {
                                visibleName = "EndDate";
                                typeName = "DatesRangeEndDate";
                                Parameters.Add(new Parameter(Name, systemParameters[userParameterCount][0].Substring(1), visibleName, typeName, int.Parse(relatedTable), queryName, userParameterCount));
                                userParameterCount++;
                            }
                        }
                    }
                    // Runs after every parameter has been added.
                    CorrectParameters();
                }
            }
        }

        protected override void PreCorrectParameters(SqlDataReader reader)
        {
            // Runs for each filter row as it is read, before its values are stored.
            if ((int)reader["FromMask"] == 0 && reader["Visible On Form"].ToString() == "0")
                correctParameters.Add(((string)reader["Name"]).ToLower().Trim());
        }
        
        protected override void CorrectParameters()
        {
            // Compares lower-cased, trimmed visible names with the recorded hidden names. On the
            // Other path no filter rows were read, so the list is empty and nothing changes.
            foreach (var parameter in Parameters)
            {
                if (parameter.VisibleName.ToLower().Trim() == "facility" && correctParameters.Contains("facility"))
                    parameter.TypeName = "PreselectedFacility";
                else if (parameter.VisibleName.ToLower().Trim() == "department" && correctParameters.Contains("department"))
                    parameter.TypeName = "PreselectedDepartment";
            }
        }

        private static string QueryTypeName = "Preselection List";
    }
}
