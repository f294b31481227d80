/*
 * Writes an XML list of query names and types from the SQL script files in four subfolders of a
 * scripts directory. File names are reduced to query names, filtered and de-duplicated, then each
 * becomes a Query element whose Type comes from the first matching name prefix.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Xml;

namespace FillCustomQueryTableCL
{
    public class QueryNames
    {
        public static void CreatXml(string connectionString, string scriptsDirectory, string queriesFileName)
        {
            List<string> queryNames = GetScriptsFromDirrectory(scriptsDirectory);
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (XmlWriter writer = XmlWriter.Create(queriesFileName))
                {
                    writer.WriteStartElement("Queries");

                    foreach (string queryName in queryNames)
                    {
                        writer.WriteStartElement("Query");
                        writer.WriteAttributeString("Name", queryName);
                        // Prefixes are tested in this order and the first match wins. Names
                        // starting with "UnAllocation - " count as Entry Filter, and anything
                        // unmatched counts as Other.
                        if (queryName.StartsWith("Statistics"))
                            writer.WriteAttributeString("Type", "Statistics");
                        else if (queryName.StartsWith("Query"))
                            writer.WriteAttributeString("Type", "Query");
                        else if (queryName.StartsWith("Preselection List"))
                            writer.WriteAttributeString("Type", "Preselection List");
                        else if (queryName.StartsWith("Preselection Filter"))
                            writer.WriteAttributeString("Type", "Preselection Filter");
                        else if (queryName.StartsWith("Entry Filter") || queryName.StartsWith("UnAllocation - "))
                            writer.WriteAttributeString("Type", "Entry Filter");
                        else if (queryName.StartsWith("Consistency Check"))
                            writer.WriteAttributeString("Type", "Consistency Check");
                        else
                            writer.WriteAttributeString("Type", "Other");
                        writer.WriteEndElement();
                    }
                    // Closes the root element. Disposing the writer at the end of the using block
                    // flushes the file.
                    writer.WriteEndElement();
                }
            }
        }

        private static List<string> GetScriptsFromDirrectory(string path)
        {
            List<string> queries = new List<string>();
            // Folders are read in this fixed order, so a duplicate name keeps the position of its
            // first occurrence. Directory.GetFiles throws if a folder is missing.
            queries.AddRange(Directory.GetFiles(Path.Combine(path, "Create Preselection Filters")));
            queries.AddRange(Directory.GetFiles(Path.Combine(path, "Create Queries")));
            queries.AddRange(Directory.GetFiles(Path.Combine(path, "Create Scripts")));
            queries.AddRange(Directory.GetFiles(Path.Combine(path, "Create Statistics")));

            return FilterQueries(queries);
        }

        private static List<string> FilterQueries(List<string> queries)
        {
            List<string> resultqueries = new List<string>();
            string modifyedQueryName;
            foreach (var query in queries)
            {
                // Keeps the part after the last \ or /, then strips "Create FN " and ".sql"
                // wherever they appear. Replace turns each pair of spaces into one in a single
                // pass, so "Create FN Query  Stock.sql" becomes "Query Stock".
                modifyedQueryName = query.Substring(query.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                modifyedQueryName = modifyedQueryName.Replace("Create FN ", "");
                modifyedQueryName = modifyedQueryName.Replace(".sql", "");
                modifyedQueryName = modifyedQueryName.Replace("  ", " ");
                // Drops repeated names and any still starting with Create, Drop or ufn_, such as
                // create scripts without the FN prefix.
                if (!resultqueries.Contains(modifyedQueryName) && 
                    !modifyedQueryName.StartsWith("Create ") && 
                    !modifyedQueryName.StartsWith("Drop ") && 
                    !modifyedQueryName.StartsWith("ufn_"))
                    resultqueries.Add(modifyedQueryName);
            }
            return resultqueries;
        }
    }
}
