/*
 * Loads parameters for queries of type "Query" through PreselectionListQuery, using a mask query
 * that returns no Visible On Form column.
 */
using System.Data.SqlClient;

namespace FillCustomQueryTableCL
{

    public class QueryQuery : PreselectionListQuery
    {
        public QueryQuery(string name) : base(name, QueryTypeName, GetParametersQuery)
        {
        }

        /// <summary>
        /// Emptied so the loader never asks the reader for Visible On Form, which this query lacks,
        /// and no parameter becomes a preselected facility or department.
        /// </summary>
        protected override void PreCorrectParameters(SqlDataReader reader){}

        protected override void CorrectParameters(){}
        
        private static string QueryTypeName = "Query";

        /// <summary>
        /// Same row shape as PreselectionListQuery's query minus Visible On Form: the filters of
        /// the mask whose Query Name matches, then the database parameters with their type name in
        /// the RelatedQuery column.
        /// </summary>
        private static string GetParametersQuery = "SELECT     0 FromMask,     [Dynamic Mask Filter].[Dynamic Mask Filter Name] [Name],     [Dynamic Mask Filter].[Order],     min([Dynamic Mask Filter].[Query Name]) RelatedQuery,     min([Dynamic Mask Filter].[FK Table ID]) RelatedTable FROM [Dynamic Mask Filter]     LEFT JOIN [Dynamic Mask] on [PK Dynamic Mask ID]=[FK Dynamic Mask ID]     LEFT JOIN [Dynamic Mask Type] on [PK Dynamic Mask Type ID]=[FK Dynamic Mask Type ID] WHERE [Dynamic Mask].[Query Name]='{0}' and [Use In Query]=1GROUP BY [Dynamic Mask Filter].[Dynamic Mask Filter Name], [Dynamic Mask Filter].[Order]UNION SELECT     1 FromSys, sys.parameters.name [Name], sys.parameters.parameter_id,     sys.types.name TypeName, null FROM sys.parameters      LEFT JOIN sys.objects on sys.parameters.object_id=sys.objects.object_id      LEFT JOIN sys.types ON sys.parameters.user_type_id=sys.types.user_type_id  WHERE sys.objects.name='{0}' ORDER BY FromMask, [Dynamic Mask Filter].[Order] ";
    }
}
