/*
 * Gives tests raw SQL access to the database behind DataAccessUtilities.ConnectionString, with a
 * new connection opened and disposed for each statement. The assembly attribute here disables
 * parallel test runs, so tests sharing this database run one at a time.
 */
using System;
using System.Data.SqlClient;
using SOLLAVIA.DataAccessLayer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLLAVIA.Tests
{
    /// <summary>Runs set-up statements on the stand-in database.</summary>
    public static class Database
    {
        /// <summary>A name that no earlier run has used.</summary>
        public static string Unique(string prefix) { return prefix + Guid.NewGuid().ToString("N").Substring(0, 8); }

        /// <summary>
        /// Runs a statement for its effect; the affected-row count is dropped.
        /// </summary>
        public static void Execute(string sql)
        {
            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql)
        {
            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                // ExecuteScalar returns the first column of the first row, null when there are no
                // rows and DBNull.Value for NULL.
                return new SqlCommand(sql, connection).ExecuteScalar();
            }
        }
    }
}
