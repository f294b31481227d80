/*
 * Runs usp_GetSealedSource for one user in the constructor and keeps the resulting reader open for
 * the caller. The caller reads from Reader and must call Dispose, which closes the reader and then
 * the connection.
 */
namespace SOLLAVIA.DataAccessLayer
{
    using System;
    using System.Data;
    using System.Data.SqlClient;

    public class SealedSourceData : IDisposable
    {
        private IDataReader reader;
        public IDataReader Reader
        {
            get
            {
                return this.reader;
            }
        }

        /// <summary>
        /// The connection is created when the object is constructed and opened in the constructor
        /// body.
        /// </summary>
        private SqlConnection connection =
            new SqlConnection(DataAccessUtilities.ConnectionString);
        private string commandText = "usp_GetSealedSource";
        private SqlCommand sqlCommand = new SqlCommand();

        public SealedSourceData(int userID)
        {
            this.connection.Open();
            this.sqlCommand.Connection = connection;
            this.sqlCommand.CommandType = CommandType.StoredProcedure;
            this.sqlCommand.CommandText = commandText;

            SqlParameter input = new SqlParameter("UserID", userID);
            this.sqlCommand.Parameters.Add(input);
            // If execution fails, the caller never receives an object it could dispose. So the
            // command is disposed and the connection closed here before the exception is rethrown.
            try
            {
                this.reader = this.sqlCommand.ExecuteReader();
            }
            catch
            {
                this.sqlCommand.Dispose();
                this.connection.Close();
                throw;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Closes the reader before its connection. The command itself is not disposed here.
        /// </summary>
        public void Dispose()
        {
            this.reader.Close();
            this.connection.Close();
        }

        #endregion
    }
}
