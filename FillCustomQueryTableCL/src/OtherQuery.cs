/*
 * Runs PreselectionListQuery's loader with a query that returns only database parameter rows, all
 * with FromMask 1. No filters are found, so the loader sets the type to Other and adds one
 * parameter per database parameter.
 */
using System.Data.SqlClient;

namespace FillCustomQueryTableCL
{
    public class OtherQuery : PreselectionListQuery
    {
        public OtherQuery(string name) : base(name, QueryTypeName, GetParametersQuery)
        {
        }
        
        /// <summary>
        /// With empty hooks, no facility or department parameter is retyped.
        /// </summary>
        protected override void PreCorrectParameters(SqlDataReader reader){}
        
        protected override void CorrectParameters(){}
        
        private static string QueryTypeName = "Other";

        /// <summary>
        /// sys.types.name is aliased RelatedQuery because the loader reads a system parameter's
        /// type from that column. RelatedTable stays null and is not read on this path.
        /// </summary>
        private static string GetParametersQuery = "SELECT " +
                                           "    1 FromMask, " +
                                           "    sys.parameters.name [Name], " +
                                           "    sys.parameters.parameter_id [Order], " +
                                           "    sys.types.name RelatedQuery, null RelatedTable " +
                                           "FROM sys.parameters  " +
                                           "    LEFT JOIN sys.objects on sys.parameters.object_id=sys.objects.object_id  " +
                                           "    LEFT JOIN sys.types ON sys.parameters.user_type_id=sys.types.user_type_id  " +
                                           "WHERE sys.objects.name='{0}' " +
                                           "ORDER BY FromMask, [Order] ";
    }
}
