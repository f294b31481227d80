/*
 * Loads a preselection filter's parameters through PreselectionListQuery, taking its filter rows
 * from [Dynamic Mask Filter Parameter] entries of the filter named by the query. Each entry points
 * to a parent filter, whose name, query, table and visibility make up the row that the loader maps
 * to a parameter type.
 */
using System.Data.SqlClient;

namespace FillCustomQueryTableCL
{
    public class PreselectionFilterQuery : PreselectionListQuery
    {
        public PreselectionFilterQuery(string name) : base(name, QueryTypeName, GetParametersQuery)
        {
        }

        /// <summary>
        /// Empty hooks: although [Visible On Form] is selected, it is never read, so no facility or
        /// department is turned into a preselected type.
        /// </summary>
        protected override void PreCorrectParameters(SqlDataReader reader){}

        protected override void CorrectParameters(){}
        
        private static string QueryTypeName = "Preselection Filter";

        /// <summary>
        /// Grouping by parent filter name and entry order collapses rows sharing both into one,
        /// with min and max picking a single value. The second half supplies the database
        /// parameters that the loader pairs with these rows by position, and FromMask 0 rows sort
        /// first.
        /// </summary>
        private static string GetParametersQuery = "SELECT " +
                                           "    0 FromMask, " +
                                           "    RelatedQuery.[Dynamic Mask Filter Name] [Name], " +
                                           "    [FPar].[order] [Order], " +
                                           "    min(RelatedQuery.[Query Name]) RelatedQuery, " +
                                           "    min(RelatedQuery.[FK Table ID]) RelatedTable, " +
                                           "    max(RelatedQuery.[Visible On Form]) [Visible On Form]" +
                                           "FROM [Dynamic Mask Filter Parameter] AS [FPar]  " +
                                           "    LEFT JOIN [Dynamic Mask Filter] [Query] on [Query].[PK Dynamic Mask Filter ID]=FPar.[FK Dynamic Mask Filter ID]    " +
                                           "    LEFT JOIN [Dynamic Mask Filter] RelatedQuery on RelatedQuery.[PK Dynamic Mask Filter ID]=FPar.[FK Parent Filter ID]   " +
                                           "WHERE [Query].[Query Name]='{0}' and [Query].[Use In Query]=1 " +
                                           "GROUP BY RelatedQuery.[Dynamic Mask Filter Name], [FPar].[order] " +
                                           "UNION  " +
                                           "SELECT  " +
                                           "    1 FromSys, sys.parameters.name [Name], sys.parameters.parameter_id,  " +
                                           "    sys.types.name TypeName, null, null  " +
                                           "FROM sys.parameters   " +
                                           "    LEFT JOIN sys.objects on sys.parameters.object_id=sys.objects.object_id   " +
                                           "    LEFT JOIN sys.types ON sys.parameters.user_type_id=sys.types.user_type_id   " +
                                           "WHERE sys.objects.name='{0}'  " +
                                           "ORDER BY FromMask, [FPar].[order] ";
    }
}
