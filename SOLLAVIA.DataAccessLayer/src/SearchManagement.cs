/*
 * Data access for a configurable search: it lists search items and their per-field definitions,
 * and it runs a definition's stored SQL text against SQL Server. SearchInDB executes the chosen
 * definition's SearchSQL with @SearchText and @UserID and fills search.SearchResult with a map
 * from id to text. AddSearchItem and DeleteSearchItem maintain the search rows, the latter with
 * inline SQL instead of a stored procedure. Each method opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using SOLLAVIA.Common;
using System.Data.SqlClient;
using System.Data;

namespace SOLLAVIA.DataAccessLayer
{
    public class SearchManagement
    {
        /// <summary>
        /// Key and value are both the "Search Item" column, so the dictionary acts as a list of
        /// names. A repeated value in the result makes Add throw ArgumentException.
        /// </summary>
        public static Dictionary <string, string> GetSearchItems()
        {
            Dictionary<string, string> searchItems = new Dictionary<string, string>();

            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                // Open data connection
                conn.Open();

                // Initialize SQL Command for Stored Procedure execution
                using (SqlCommand selProc = new SqlCommand("usp_GetSearchItems", conn))
                {
                    // Set Stored Procedure type
                    selProc.CommandType = CommandType.StoredProcedure;

                    // Execute the Stored Procedure
                    using (SqlDataReader sdr = selProc.ExecuteReader())
                    {
                        while (sdr.Read())
                        {
                            searchItems.Add(sdr["Search Item"].ToString(), sdr["Search Item"].ToString());
                        }
                    }
                }
            }

            return searchItems;
        }

        /// <summary>
        /// Definitions are keyed by SearchField, so two rows with the same field for one search
        /// item would make Add throw.
        /// </summary>
        public static Dictionary<String, SearchDefinition> GetSearchDefinitionsBySearchItem(String searchItem)
        {
            // Create the dictionary to store the search definitions
            Dictionary<String, SearchDefinition> searchDefinitions = new Dictionary<String, SearchDefinition>();

            // Create the connection to the data
            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                // Open data connection
                conn.Open();

                // Initialize SQL Command for Stored Procedure execution
                using (SqlCommand selProc = new SqlCommand("usp_GetSearchDefinitionsBySearchItem", conn))
                {
                    // Set Stored Procedure type
                    selProc.CommandType = CommandType.StoredProcedure;

                    // Load Stored Procedure parameter
                    DataAccessUtilities.AddParameter(selProc, "@SearchItem", searchItem);

                    // Execute the Stored Procedure
                    using (SqlDataReader sdr = selProc.ExecuteReader())
                    {
                        while (sdr.Read())
                        {
                            SearchDefinition search = new SearchDefinition(sdr);
                            searchDefinitions.Add(search.SearchField, search);
                        }
                    }
                }
            }
            return searchDefinitions;

        }

        public static Boolean SearchInDB(Search search, ref String resultMessage)
        {
            Boolean returnValue = true;
            Dictionary<int, string> searchResultCollection = new Dictionary<int, string>();

            // Create the connection to the data
            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();
               
                   try
                   {
                       // Initialize SQL Command for SQL execution
                       using (SqlCommand selProc = new SqlCommand(search.SearchDefinition.SearchSQL, conn))
                       {
                           // Set SQL type
                           selProc.CommandType = CommandType.Text;

                           // Load parameter
                           DataAccessUtilities.AddParameter(selProc, "@SearchText", search.SearchText);
                           DataAccessUtilities.AddParameter(selProc, "@UserID", search.UserID);

                           // Execute the SQL
                           using (SqlDataReader sdr = selProc.ExecuteReader())
                           {
                               while (sdr.Read())
                               {
                                   // A row that fails the shape check sets the message and false,
                                   // but the loop keeps reading, and SearchResult is still
                                   // assigned below with any rows that passed. Example: a query
                                   // returning one column, or a bigint first column whose type
                                   // name is Int64, sets WRONG_SEARCH_SELECT and leaves the
                                   // collection empty.
                                   if (sdr.FieldCount < 2 || (sdr[0].GetType().Name != "Int32"))
                                   {
                                       resultMessage = Messages.WRONG_SEARCH_SELECT;
                                       returnValue = false;
                                   }
                                   else
                                   {
                                       // A repeated id makes Add throw ArgumentException, which
                                       // the catch turns into a false result, and SearchResult is
                                       // then left unassigned.
                                       searchResultCollection.Add((int)sdr[0], sdr[1].ToString());
                                   }
                               }
                           }
                       }
                       // Reached only when no exception occurred; otherwise search.SearchResult
                       // keeps whatever value it had before the call.
                       search.SearchResult = searchResultCollection;
                   }
                    catch (Exception ex)
                   {
                       resultMessage = ex.Message + "<br/>(This error has been returned from the SQL Server).";
                       returnValue = false;
                   }
            }
                return returnValue;
        }

        /// <summary>
        /// Inserts a search definition through usp_AddSearchItem. Nothing is caught, so database
        /// errors reach the caller.
        /// </summary>
        public static void AddSearchItem(string searchItem, string searchField, string menu, string mask,
            int dynamicMask, string searchSQL)
        {
            // Create the connection to the data
            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                 // Open data connection
                conn.Open();

                // Initialize SQL Command for Stored Procedure execution
                using (SqlCommand selProc = new SqlCommand("usp_AddSearchItem", conn))
                {
                    // Set Stored Procedure type
                    selProc.CommandType = CommandType.StoredProcedure;

                    // Load Stored Procedure parameter
                    DataAccessUtilities.AddParameter(selProc, "@SearchItem", searchItem);
                    DataAccessUtilities.AddParameter(selProc, "@SearchField", searchField);
                    DataAccessUtilities.AddParameter(selProc, "@Menu", menu);
                    DataAccessUtilities.AddParameter(selProc, "@Mask", mask);
                    DataAccessUtilities.AddParameter(selProc, "@DynamicMask", dynamicMask);
                    DataAccessUtilities.AddParameter(selProc, "@SearchSQL", searchSQL);

                    // Execute the Stored Procedure
                    selProc.ExecuteNonQuery();
                }
            }

        }

        /// <summary>
        /// Deletes one row of [System - Search] by PK_SQL_ID with a parameterised statement; an id
        /// that matches no row deletes nothing and raises no error.
        /// </summary>
        public static void DeleteSearchItem(int itemID)
        {
            // Create the connection to the data
            using (SqlConnection conn = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                conn.Open();
                
                // Initialize SQL Command for SQL execution
                String sql = "DELETE FROM [System - Search] WHERE PK_SQL_ID = @ItemID";

                using (SqlCommand selProc = new SqlCommand(sql, conn))
                {
                    // Set SQL type
                    selProc.CommandType = CommandType.Text;

                    // Load parameter
                    DataAccessUtilities.AddParameter(selProc, "@ItemID", itemID);

                    // Execute the SQL
                    selProc.ExecuteNonQuery();
                }
            }

        }
    }
}
