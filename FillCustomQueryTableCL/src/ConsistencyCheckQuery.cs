/*
 * Builds a consistency-check query's parameter list from one SQL batch that returns a signature
 * row (the [Query Name] text with its parameters in parentheses) followed by the database
 * parameters of the object of that name. If the signature row comes first, its entries are paired
 * by position with the database parameters. Otherwise only the database parameters are used, each
 * named after itself.
 */
using System;
using System.Data.SqlClient;

namespace FillCustomQueryTableCL
{
    public class ConsistencyCheckQuery : Query
    {
        /// <summary>
        /// {0} takes the query name in both halves. The signature row gets order 0 and a null
        /// TypeName, which is how LoadParameters recognises it, and the ORDER BY puts it ahead of
        /// the parameter rows, which are sorted by parameter_id.
        /// </summary>
        private readonly string GetParametersQuery = "SELECT " +
             "[Query Name] [Name], " +
             "null TypeName, " +
             "0 [order] " +
             "FROM [Consistency Check] " +
             "WHERE [Query Name] like '{0}(%' " +
             "UNION " +
             "SELECT  " +
             "    sys.parameters.name [Name], " +
             "    sys.types.name TypeName, " +
             "    sys.parameters.parameter_id " +
             "FROM sys.parameters " +
             "    LEFT JOIN sys.objects on sys.parameters.object_id=sys.objects.object_id " +
             "    LEFT JOIN sys.types ON sys.parameters.user_type_id=sys.types.user_type_id " +
             "WHERE sys.objects.name='{0}' " +
             "ORDER by [order] ";

        public ConsistencyCheckQuery(string name) : base(name, QueryTypeName)
        {
            LoadParameters(GetParametersQuery);
        }

        /// <summary>
        /// Lets subclasses reuse this loading with their own type name and query. That query must
        /// return Name, TypeName and order columns in the same shape.
        /// </summary>
        protected ConsistencyCheckQuery(string name, string queryTypeName, string getParametersQuery) : base(name, queryTypeName)
        {
            LoadParameters(getParametersQuery);
        }


        private void LoadParameters(string getParametersQuery)
        {
            using (SqlCommand command = new SqlCommand("", sqlConnection))
            {
                // Single quotes are doubled because the name is placed inside SQL string literals,
                // and a null Name becomes empty.
                command.CommandText = String.Format(getParametersQuery, (Name ?? "").Replace("'", "''"));
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read() && reader["TypeName"] == DBNull.Value)
                    {
                        string name = ((string) reader["Name"]).Trim();
                        int indexOfPc = name.IndexOf('(');

                        // Keeps the text between the first '(' and the last character: for
                        // "Check(User,PK)" indexOfPc is 5 and Substring(6, 7) gives "User,PK".
                        name = name.Trim().Substring(indexOfPc + 1, name.Length - indexOfPc - 2);
                        string[] parameters = name.Split(',');
                        // Moves the reader onto the first database parameter, which is matched to
                        // parameters[0].
                        reader.Read();

                        // Split on an empty string still returns one element, so empty parentheses
                        // must count as zero here.
                        int countOfParameters = name.Trim() == "" ? 0 : parameters.Length;
                        string visibleName;
                        
                        for (int i = 0; i < countOfParameters; i++)
                        {
                            if (parameters[i].Trim() == "User")
                                visibleName = "UserID";
                            else if (parameters[i].Trim() == "PK")
                                visibleName = "PrimaryKey";
                            else visibleName = GetTypeFromSQLType((string)reader["TypeName"]);
                            // Substring(1) drops the leading @ of the SQL parameter name, and the
                            // trimmed signature entry becomes the visible name.
                            Parameters.Add(new Parameter(Name, ((string)reader["Name"]).Substring(1), parameters[i].Trim(),
                                visibleName, -1, null, i + 1));
                            reader.Read();    
                        }
                    }
                    else
                    {
                        // No signature row: if the first Read succeeded, the reader already sits
                        // on a parameter row, so a do-while handles that row before reading on.
                        if (reader.HasRows)
                            do
                            {
                                Parameters.Add(new Parameter(Name, ((string)reader["Name"]).Substring(1),
                                    ((string)reader["Name"]).Substring(1), GetTypeFromSQLType((string)reader["TypeName"]), -1, null,
                                    (int)reader["Order"]));
                            } while (reader.Read());
                    }
                }
            }
        }

        protected override void PreCorrectParameters(SqlDataReader reader){}
        
        protected override void CorrectParameters(){}
        
        private static string QueryTypeName = "Consistency Check";
    }
}
