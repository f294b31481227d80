/*
 * Reads and stores help text through stored procedures. The text is keyed by culture, category,
 * subcategory, mask and an optional dynamic mask. The overloads that take objects unpack their IDs
 * and turn a null dynamic mask into -1. The int overloads treat -1 as "no dynamic mask" and leave
 * the @DynamicMaskID parameter off the call entirely. Each call opens and disposes its own
 * connection.
 */
using System.Data.SqlClient;
using SOLLAVIA.Common.UserManagement;
using static SOLLAVIA.Common.UserManagement.FunctionRole;
using SOLLAVIA.Common.Localization;
using SOLLAVIA.Common.DynamicMaskManagement;

namespace SOLLAVIA.DataAccessLayer
{
    public class Help
    {
        /// <summary>
        /// Returns the first column of the first row that usp_GetHelp yields. Only that one value
        /// is read, and any further rows or columns are ignored.
        /// </summary>
        public static string GetHelp(int categoryID, int subCategoryID, int maskID, int dynamicMaskID, int cultureID)
        {
            string result;

            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("usp_GetHelp", connection))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(command, "@SupportedLanguageID", cultureID);
                    DataAccessUtilities.AddParameter(command, "@CategoryID", categoryID);
                    DataAccessUtilities.AddParameter(command, "@SubcategoryID", subCategoryID);
                    DataAccessUtilities.AddParameter(command, "@MaskID", maskID);
                    // With the -1 sentinel the parameter is not sent at all, rather than being
                    // sent as null. The procedure therefore runs with whatever it does when that
                    // argument is absent.
                    if (dynamicMaskID != -1) DataAccessUtilities.AddParameter(command, "@DynamicMaskID", dynamicMaskID);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // No row or a null text gives empty help.
                        result = reader.Read() && !(reader[0] is System.DBNull) ? (string)reader[0] : string.Empty;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Writes help text through usp_UpdateHelp. A null helpText reaches the procedure as DBNull
        /// through AddParameter. Nothing is read back from the call.
        /// </summary>
        public static void SaveHelp(int categoryID, int subCategoryID, int maskID, int dynamicMaskID, int cultureID, string helpText)
        {
            using (SqlConnection connection = new SqlConnection(DataAccessUtilities.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("usp_UpdateHelp", connection))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    DataAccessUtilities.AddParameter(command, "@SupportedLanguageID", cultureID);
                    DataAccessUtilities.AddParameter(command, "@CategoryID", categoryID);
                    DataAccessUtilities.AddParameter(command, "@SubcategoryID", subCategoryID);
                    DataAccessUtilities.AddParameter(command, "@MaskID", maskID);
                    DataAccessUtilities.AddParameter(command, "@HelpText", helpText);
                    if (dynamicMaskID != -1) DataAccessUtilities.AddParameter(command, "@DynamicMaskID", dynamicMaskID);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// A null mask returns empty help without touching the database. The category, subcategory
        /// and culture arguments must not be null, because their IDs are read directly.
        /// </summary>
        public static string GetHelp(Category category, Subcategory subCategory, Mask mask, DynamicMask dynamicMask, Culture culture)
        {
            if (mask == null) return string.Empty;
            if (dynamicMask == null)
                return GetHelp(category.ID, subCategory.ID, mask.ID, -1, culture.ID);
            return GetHelp(category.ID, subCategory.ID, mask.ID, dynamicMask.ID, culture.ID);
        }

        /// <summary>
        /// There is no null check on the mask here, unlike in GetHelp, so the mask must be
        /// supplied. A null dynamic mask maps to -1 in the same way as in GetHelp.
        /// </summary>
        public static void SaveHelp(Category category, Subcategory subCategory, Mask mask, DynamicMask dynamicMask, Culture culture, string helpText)
        {
            if (dynamicMask == null) SaveHelp(category.ID, subCategory.ID, mask.ID, -1, culture.ID, helpText);
            else SaveHelp(category.ID, subCategory.ID, mask.ID, dynamicMask.ID, culture.ID, helpText);

        }
    }
}
