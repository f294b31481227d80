using System;
using SOLLAVIA.DataAccessLayer;

namespace FillCustomQueryTableCL
{
    /// <summary>
    /// Lists the query scripts of a folder into the queries file, then fills the Query tables from
    /// the database's functions.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: FillCustomQueryTableCL <scripts folder> <queries file>");
                return 1;
            }
            string connectionString = DataAccessUtilities.ConnectionString;
            QueryNames.CreatXml(connectionString, args[0], args[1]);
            QueryTable.FillQueryTable(connectionString, args[1]);
            return 0;
        }
    }
}
