/*
 * Loads parameters for Statistics queries through PreselectionListQuery. The query text matches
 * QueryQuery's, and only the type name differs.
 */
using System.Data.SqlClient;

namespace FillCustomQueryTableCL
{
    public class StatisticsQuery : PreselectionListQuery
    {
        public StatisticsQuery(string name) : base(name, QueryTypeName, GetParametersQuery)
        {
        }

        /// <summary>
        /// Emptied so that Visible On Form, absent from this query, is never read, and so no
        /// parameter is retyped as a preselected facility or department.
        /// </summary>
        protected override void PreCorrectParameters(SqlDataReader reader){}

        protected override void CorrectParameters(){}
        
        private static string QueryTypeName = "Statistics";

        /// <summary>
        /// Returns the filters of the mask whose Query Name matches, in filter order, then the
        /// database parameters keyed by parameter_id, with their type name under RelatedQuery.
        /// </summary>
        private static string GetParametersQuery = "SELECT     0 FromMask,     [Dynamic Mask Filter].[Dynamic Mask Filter Name] [Name],     [Dynamic Mask Filter].[Order],     min([Dynamic Mask Filter].[Query Name]) RelatedQuery,     min([Dynamic Mask Filter].[FK Table ID]) RelatedTable FROM [Dynamic Mask Filter]     LEFT JOIN [Dynamic Mask] on [PK Dynamic Mask ID]=[FK Dynamic Mask ID]     LEFT JOIN [Dynamic Mask Type] on [PK Dynamic Mask Type ID]=[FK Dynamic Mask Type ID] WHERE [Dynamic Mask].[Query Name]='{0}' and [Use In Query]=1GROUP BY [Dynamic Mask Filter].[Dynamic Mask Filter Name], [Dynamic Mask Filter].[Order]UNION SELECT     1 FromSys, sys.parameters.name [Name], sys.parameters.parameter_id,     sys.types.name TypeName, null FROM sys.parameters      LEFT JOIN sys.objects on sys.parameters.object_id=sys.objects.object_id      LEFT JOIN sys.types ON sys.parameters.user_type_id=sys.types.user_type_id  WHERE sys.objects.name='{0}' ORDER BY FromMask, [Dynamic Mask Filter].[Order] ";
    }
}
