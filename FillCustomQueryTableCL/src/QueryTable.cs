/*
 * Regenerates the query table in one pass. It initialises Query and Parameter with the connection
 * string, builds the queries from the names file, serialises them into a Queries and a Parameters
 * XML document, and passes both to the usp_FillQueryTable stored procedure.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using SOLLAVIA.DataAccessLayer;

namespace FillCustomQueryTableCL
{
    public static class QueryTable
    {
        /// <summary>
        /// Replaced on each FillQueryTable call by the result of Query.Create.
        /// </summary>
        private static Dictionary<string, Query> queries = new Dictionary<string, Query>();
        
        public static void FillQueryTable(string connectionString, string queriesFileName)
        {
            // Both initialisers run before Query.Create builds any query.
            Query.InitQuery(connectionString);
            Parameter.InitParameter(connectionString);
            queries = Query.Create(connectionString, queriesFileName);
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                
                StringBuilder parameters = new StringBuilder();
                StringBuilder queryes = new StringBuilder();

                XmlWriter parametersxml = XmlWriter.Create(parameters);
                XmlWriter queryesxml = XmlWriter.Create(queryes);
                
                parametersxml.WriteStartElement("Parameters");
                queryesxml.WriteStartElement("Queries");
                // Each query is given both writers, and the root elements opened above wrap
                // everything it writes.
                foreach (var query in queries.Values)
                    query.WriteToXML(queryesxml, parametersxml);

                parametersxml.WriteEndElement();
                queryesxml.WriteEndElement();

                // Closing the writers flushes them, which must happen before the StringBuilders
                // are read.
                parametersxml.Close();
                queryesxml.Close();

                WriteData(queryes.ToString(),parameters.ToString(),connection);
            }
        }

        private static void WriteData(string queries, string parrameters, SqlConnection sqlConnection)
        {
            using(var command = new SqlCommand("", sqlConnection))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "usp_FillQueryTable";
                DataAccessUtilities.AddParameter(command, "@Queries", queries);
                DataAccessUtilities.AddParameter(command, "@Parameters", parrameters);
                // Parameters[0] and [1] are the two added just above, in that order. They are set
                // to Xml so the procedure receives XML values.
                command.Parameters[0].SqlDbType = SqlDbType.Xml;
                command.Parameters[1].SqlDbType = SqlDbType.Xml;
                command.ExecuteNonQuery();
            }
        }
    }
}
