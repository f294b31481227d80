/*
 * Reads the database connection string from the application configuration and builds typed
 * parameters for SQL commands. The other data-access classes open their connections with
 * ConnectionString, and most of them add command parameters through AddParameter.
 */
using System;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;

namespace SOLLAVIA.DataAccessLayer
{
    public class DataAccessUtilities
    {
        /// <summary>
        /// The configuration is read again on every get. A missing entry throws
        /// ApplicationException instead of returning null, so callers fail before they try to open
        /// a connection.
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                ConnectionStringSettings connectionStringSettings =
                    System.Configuration.ConfigurationManager.ConnectionStrings["SOLLAVIAConnectionString"];
                if (connectionStringSettings != null)
                {
                    return connectionStringSettings.ConnectionString;
                }
                else
                {
                    throw new ApplicationException("Connection string is not specified in config file.");
                }
            }
        }

        /// <summary>
        /// Adds a new command parameter
        /// </summary>
        public static SqlParameter AddParameter(SqlCommand command, string parameterName, object parameterValue)
        {
            return AddParameter(command, parameterName, parameterValue, ParameterDirection.Input);
        }

        /// <summary>
        /// The SqlDbType is picked from the runtime type of the value, and NVarChar is the default.
        /// A null value becomes DBNull.Value and stays NVarChar. Types that are not matched below,
        /// such as long or decimal, are also sent as NVarChar.
        /// </summary>
        public static SqlParameter AddParameter(SqlCommand command, string parameterName, object parameterValue, ParameterDirection direction)
        {
            SqlParameter parameter = command.CreateParameter();
            parameter.ParameterName = parameterName;
            parameter.Direction = direction;
            parameter.SqlDbType = SqlDbType.NVarChar;
            if (null == parameterValue)
            {
                parameterValue = DBNull.Value;
            }
            // A boxed nullable that has a value boxes as its underlying type, and a null one has
            // already become DBNull above. So each nullable check matches exactly the same values
            // as the plain check beside it.
            if (parameterValue is byte || parameterValue is byte?)
            {
                parameter.SqlDbType = SqlDbType.TinyInt;
            }
            else if (parameterValue is int || parameterValue is int?)
            {
                parameter.SqlDbType = SqlDbType.Int;
            }
            else if (parameterValue is bool || parameterValue is bool?)
            {
                parameter.SqlDbType = SqlDbType.TinyInt;
                // A bool is sent as a TinyInt number. For example, true is sent as 1 and false as
                // 0.
                parameterValue = (bool)parameterValue ? 1 : 0;
            }
            else if (parameterValue is DateTime || parameterValue is DateTime?)
            {
                parameter.SqlDbType = SqlDbType.DateTime;
            }
            parameter.Value = parameterValue;
            // The parameter is attached to the command and also returned, so a caller can read
            // back its value after an output or return-value call.
            command.Parameters.Add(parameter);
            return parameter;
        }
    }
}
