/*
 * Reuses ConsistencyCheckQuery's signature parsing and positional pairing, only swapping in its
 * own type name and parameter query.
 */
using System.Data.SqlClient;

namespace FillCustomQueryTableCL
{
    /// <summary>
    /// Loads parameters exactly as a consistency check, but reads the signature from the Query Name
    /// column of SOLLAVIA Field. The hooks are left empty, so no parameter type changes after loading.
    /// </summary>
    public class EntryFilterQuery : ConsistencyCheckQuery
    {
        /// <summary>
        /// Passes the static type name and query to the protected base constructor, which loads the
        /// parameters at once.
        /// </summary>
        public EntryFilterQuery(string name) : base(name, QueryTypeName, GetParametersQuery)
        {
        }

        protected override void PreCorrectParameters(SqlDataReader reader){}

        protected override void CorrectParameters(){}
        
        private static string QueryTypeName = "Entry Filter";

        /// <summary>
        /// Static because it is used in the base constructor call, where instance fields are not
        /// accessible. It returns the same Name, TypeName and [order] columns that
        /// ConsistencyCheckQuery.LoadParameters reads, and only the table holding the signature row
        /// differs, so the parsing there applies unchanged.
        /// </summary>
        private static string GetParametersQuery = "SELECT " +
                                           "[Query Name] [Name], " +
                                           "null TypeName, " +
                                           "0 [order] " +
                                           "FROM [SOLLAVIA Field] " +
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
    }
}
