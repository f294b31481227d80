/*
 * Runs RADEV search queries and saved-search storage, and each call opens its own connection. The
 * value-list methods turn an ID/Name result into a dictionary. GetRadevSearchResult merges rows
 * that belong to the same event into one RADEVRow. Saved searches are stored as raw query text and
 * fetched back by ID.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using SOLLAVIA.Common.RADEVSearchClasses;

namespace SOLLAVIA.DataAccessLayer
{
    public static class RADEVSearch
    {
        /// <summary>
        /// The function name is appended to "SELECT * FROM " as it stands. Any call syntax or
        /// arguments must therefore be part of the string.
        /// </summary>
        public static Dictionary<int, string> GetValueList(string functionName)
        {
            return GetValueListFromQuery("SELECT * FROM " + functionName);
        }

        /// <summary>
        /// The query must return an int ID column and a Name column. A NULL Name becomes an empty
        /// string. A repeated ID makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public static Dictionary<int, string> GetValueListFromQuery(string queryString)
        {
            Dictionary<int, string> valueList = new Dictionary<int, string>();
            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(queryString, connection))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string value = reader["Name"] is DBNull ? "" : reader["Name"].ToString();
                            valueList.Add((int)reader["ID"], value);
                        }
                    }
                }
            }
            return valueList;
        }

        /// <summary>
        /// The query must return the columns read below plus an int ID. The first row for a key
        /// creates a RADEVRow, and later rows only add their practice and status to it. For
        /// example, two rows with IAEAEventID "E1" give one RADEVRow, and the second row's
        /// SpecificPractice and ReportStatus are added through AddRADEV.
        /// </summary>
        public static List<RADEVRow> GetRadevSearchResult(string searchSQLString)
        {
            Dictionary<string, RADEVRow> radevRows = new Dictionary<string, RADEVRow>();
            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(searchSQLString, connection))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string IAEAEventID = reader["IAEAEventID"]is DBNull ? "" : reader["IAEAEventID"].ToString();
                            string Fasilityname = reader["Fasilityname"] is DBNull ? "" : reader["Fasilityname"].ToString();
                            string EventDate = reader["EventDate"] is DBNull ? "" : reader["EventDate"].ToString();
                            string Radiationsource = reader["Radiationsource"] is DBNull ? "" : reader["Radiationsource"].ToString();
                            string SpecificPractice = reader["SpecificPractice"] is DBNull ? "" : reader["SpecificPractice"].ToString();
                            string ReportStatus = reader["ReportStatus"] is DBNull ? "" : reader["ReportStatus"].ToString();
                            // An event without an IAEA event ID is kept apart by its ID.
                            string key = IAEAEventID == "" ? "ID " + reader["ID"] : IAEAEventID;
                            if (!radevRows.ContainsKey(key))
                                radevRows.Add(key, new RADEVRow((int)reader["ID"], IAEAEventID, Fasilityname, EventDate, Radiationsource, SpecificPractice, ReportStatus));
                            else
                                radevRows[key].AddRADEV(SpecificPractice, ReportStatus);
                        }
                    }
                }
            }
            List<RADEVRow> result = new List<RADEVRow>();
            foreach (RADEVRow row in radevRows.Values)
                result.Add(row);
            return result;
        }

        /// <summary>
        /// Both values go in as NVarChar parameters, so the query text is stored as given.
        /// </summary>
        public static void SaveSearchCriterias(string name, string searchString)
        {
            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("INSERT INTO RADEVSearchCriterias([Name],[QueryString]) VALUES(@Name,@QueryString)", connection))
                {
                    DataAccessUtilities.AddParameter(command, "@Name", name);
                    DataAccessUtilities.AddParameter(command, "@QueryString", searchString);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the stored query text for an ID. The int ID is formatted straight into the SQL.
        /// A missing row makes ExecuteScalar return null, and the cast passes that null through.
        /// </summary>
        public static string GetSavedSearch(int id)
        {
            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(string.Format("SELECT QueryString FROM RADEVSearchCriterias WHERE [ID]={0}", id), connection))
                {
                    return (string)command.ExecuteScalar();
                }
            }
        }
    }
}
