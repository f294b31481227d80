/*
 * Tests dynamic masks: a custom table added through TableManagement gets a single-row mask under a
 * fresh subcategory of Input, and the tests read its tab, define a report mask with filters built
 * from query parameters, attach consistency checks, and look up protectors, record types and
 * non-compliance categories. AddTableWithMask and NewSubcategory are public and static so other
 * test classes can call them, and this class itself uses QueryTests.AddQuery and
 * TableManagementTests.NewField. Most steps go through the management API and fail the test with
 * its ref message, while fixture rows the API does not create are inserted with Database.Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVIA.Common.DynamicMaskManagement;
using SOLLAVIA.Common.TableManagement;
using SOLLAVIA.Common.UserManagement;
using SOLLAVIA.DataAccessLayer;
using Xunit;

namespace SOLLAVIA.Tests
{
    public class MaskDefinitionTests
    {

        /// <summary>
        /// Every subcategory the helpers create hangs under the Input category, looked up by name.
        /// </summary>
        public static FunctionRole.Category Input { get { return UserManagement.FunctionalRoleCategories["Input"]; } }

        public static FunctionRole.Subcategory NewSubcategory()
        {
            string message = "";
            // The name comes from Database.Unique so each call adds a new subcategory; its ID, set
            // by AddSubcategory, is what AddTableWithMask passes on.
            FunctionRole.Subcategory subcategory = new FunctionRole.Subcategory { Name = Database.Unique("Register "), Parent = Input };
            Assert.True(UserManagement.AddSubcategory(subcategory, ref message), message);
            return subcategory;
        }

        /// <summary>Adds a custom table with its single-row mask under a new subcategory, as the table pages do.</summary>
        public static Mask AddTableWithMask(string name, bool needsValidation, params Field[] fields)
        {
            string message = "";
            FunctionRole.Subcategory subcategory = NewSubcategory();
            Table table = new Table { Name = name, NeedsValidation = needsValidation };
            // The table type is given by the visible name of the Single table type.
            table.TypeText = TableManagement.TableTypes["Single"].VisibleName;
            // The mask name equals the table name, which is how the mask is found again in
            // GetMasks at the end.
            Assert.True(TableManagement.AddTable(table, TableManagement.TableGroups["Custom Tables"], name, subcategory.ID,
                DynamicMask.DynamicMaskType.SingleRowMaskWithList, name, false, true, ref message), message);
            // Fields can only be added once the table exists; the first failing field stops the
            // test with its message.
            foreach (Field field in fields)
                Assert.True(TableManagement.AddField(table, field, ref message), message);
            return UserManagement.GetMasks(Input, subcategory)[name];
        }

        private static ConsistencyCheck Check(string queryName, string message, string recordType)
        {
            // Builds a check without saving it; its record type is set through the visible name of
            // an entry of GetRecordTypes, such as All Records or New Records.
            ConsistencyCheck check = new ConsistencyCheck { QueryName = queryName, Message = message };
            check.TypeText = DynamicMaskManagement.GetRecordTypes()[recordType].VisibleName;
            return check;
        }

        [Fact]
        public void MaskOfATableWithItsFields()
        {
            string name = Database.Unique("Devices");
            Mask mask = AddTableWithMask(name, false, TableManagementTests.NewField("Device Name", "Text", "Small (50)", null, 1));
            // A table added this way gets exactly one dynamic mask; Single fails otherwise.
            DynamicMask tab = DynamicManagementTabs(mask).Single();
            Assert.Equal(DynamicMask.DynamicMaskType.SingleRowMaskWithList, tab.Type);
            Assert.Equal(name, tab.MaskName);
            Assert.Equal(new[] { "Device Name" }, tab.Table.Fields.Keys);

            // Rows are inserted as Level then Gauge, and GetAllNameFieldValues with an empty
            // second argument returns them as Gauge, Level.
            Database.Execute("INSERT INTO [" + name + "] ([Device Name]) VALUES ('Level'), ('Gauge')");
            Assert.Equal(new[] { "Gauge", "Level" }, DynamicMaskManagement.GetAllNameFieldValues(tab.Table, "").Values);
        }

        private static IEnumerable<DynamicMask> DynamicManagementTabs(Mask mask)
        {
            // The tabs of a menu mask are the values of GetDynamicMasks for its ID.
            return DynamicMaskManagement.GetDynamicMasks(mask.ID).Values;
        }

        [Fact]
        public void ReportMaskWithFiltersIsAddedSavedAndRemoved()
        {
            string message = "", statuses = Database.Unique("Statuses ");
            FunctionRole.Subcategory subcategory = NewSubcategory();
            // The lookup query returns status keys and names; its @UserID parameter is typed
            // UserID so the mask supplies the user.
            Query lookup = QueryTests.AddQuery(statuses, Query.QueryType.Query, "SELECT [PK User Status ID], [User Status Name] FROM [User Status] WHERE @UserID > 0");
            lookup.QueryParameters["UserID"].Type = QueryParameter.QueryParameterType.UserID;
            TableManagement.SaveQueryParameter(lookup.QueryParameters["UserID"], ref message);
            // CreateQuery gets the query as stored, after the UserID type was saved.
            Assert.True(TableManagement.CreateQuery(TableManagement.GetQueryByQueryID(lookup.ID), ref message), message);
            Query report = QueryTests.AddQuery(Database.Unique("Users "), Query.QueryType.Query, "SELECT [User Name] FROM [User] WHERE [FK User Status ID] = @Status");
            QueryParameter status = report.QueryParameters["Status"];
            // The Status parameter becomes a lookup fed by the compiled statuses query, and its
            // visible name becomes the filter name searched for below, ampersand included.
            status.Type = QueryParameter.QueryParameterType.LookupFromQuery;
            status.RelatedQuery = TableManagement.GetQueryByQueryID(lookup.ID);
            status.VisibleName = "Status & type";

            DynamicMask mask = new DynamicMask { Name = "Users by status", Type = DynamicMask.DynamicMaskType.ReportMask };
            // SetNewQuery builds the mask's filters from the report's parameters before the mask
            // is added under the new subcategory.
            mask.SetNewQuery(report);
            Assert.True(DynamicMaskManagement.AddDynamicMask(subcategory.ID, "Users by status", mask, ref message), message);
            Mask menu = UserManagement.GetMasks(Input, subcategory)["Users by status"];
            // The mask is read back through its menu entry so the save below works on the stored
            // mask with its ID.
            mask = DynamicManagementTabs(menu).Single();
            mask.Footer = "Total";
            mask.SetNewQuery(report);
            Assert.True(DynamicMaskManagement.SaveDynamicMask(mask, ref message), message);

            // The data is loaded for the admin user, so the User filter has a user to pass to the
            // lookup.
            DynamicMaskData data = DynamicMaskManagement.GetDynamicMaskData(menu.ID, 0, 0, UserManagement.GetUserData("admin"), false);
            Assert.Equal("Total", data.DynamicMask.Footer);
            // Filters are found by their visible name, which came from the Status parameter.
            DynamicMaskFilterData filter = data.FiltersData.Values.Single(f => f.DynamicMaskFilter.Name == "Status & type");
            // The User filter feeds the lookup query of the Status filter.
            Assert.Equal("User", filter.ParentFilters.Values.Single().DynamicMaskFilter.Name);
            // Lookup values come from running the statuses query, so a status named Active must
            // exist in the database.
            Assert.Contains("Active", filter.LookupValues.Values);

            Assert.True(DynamicMaskManagement.RemoveDynamicMask(mask, ref message), message);
            // Removing the dynamic mask also takes its entry out of GetMasks.
            Assert.DoesNotContain("Users by status", UserManagement.GetMasks(Input, subcategory).Keys);

            // Both bounds of a related query's date range feed its one DatesRange filter.
            status.RelatedQuery = QueryTests.AddQuery(Database.Unique("Period "), Query.QueryType.Query, "SELECT 1 AS [ID], 'a' AS [Name] WHERE @From < @To");
            status.RelatedQuery.QueryParameters["From"].Type = QueryParameter.QueryParameterType.DatesRangeStartDate;
            status.RelatedQuery.QueryParameters["To"].Type = QueryParameter.QueryParameterType.DatesRangeEndDate;
            // SetNewQuery on the removed mask object only rebuilds its filters; nothing is saved.
            mask.SetNewQuery(report);
            // The parent filter is keyed DatesRange, not From or To.
            Assert.Equal(new[] { "DatesRange" }, mask.Filters.Values.Single(f => f.Name == "Status & type").ParentFilters.Keys);
        }

        [Fact]
        public void ConsistencyChecksFailWhenTheirQueryReturnsARow()
        {
            string message = "", name = Database.Unique("Devices");
            Mask mask = AddTableWithMask(name, false, TableManagementTests.NewField("Serial", "Text", "Small (50)", null, 1));
            // One row with an empty Serial, so the No Serial function returns a row for its key.
            Database.Execute("INSERT INTO [" + name + "] ([Serial]) VALUES ('')");
            // Each check names a SQL function taking the row's key; the function returns a row
            // exactly when the row breaks the rule, here an empty Serial.
            Database.Execute("CREATE FUNCTION [" + name + " No Serial](pk int) RETURNS TABLE (n int) LANGUAGE sql AS $$ SELECT 1 FROM [" + name +
                "] WHERE [PK " + name + " ID] = pk AND [Serial] = '' $$");
            // This function returns no rows for any key, so its check never fails.
            Database.Execute("CREATE FUNCTION [" + name + " Never](pk int) RETURNS TABLE (n int) LANGUAGE sql AS $$ SELECT 1 WHERE false $$");
            DynamicMask tab = DynamicManagementTabs(mask).Single();
            // Check names take the form "function(PK)"; never is kept in a variable so it can be
            // edited and removed after adding.
            ConsistencyCheck never = Check(name + " Never(PK)", "Never", "All Records");
            Assert.True(DynamicMaskManagement.AddConsistencyCheck(tab, Check(name + " No Serial(PK)", "Serial is missing", "All Records"), ref message), message);
            Assert.True(DynamicMaskManagement.AddConsistencyCheck(tab, never, ref message), message);
            // The same function as the first check, but limited to New Records.
            Assert.True(DynamicMaskManagement.AddConsistencyCheck(tab, Check(name + " No Serial(PK)", "New rows only", "New Records"), ref message), message);
            never.Message = "Never fails";
            Assert.True(DynamicMaskManagement.SaveConsistencyCheck(never, ref message), message);
            // Checks come back in the order they were added, and the edited message replaces the
            // old one in place.
            Assert.Equal(new[] { "Serial is missing", "Never fails", "New rows only" }, DynamicMaskManagement.GetConsistencyChecks(tab.ID).Select(c => c.Message));

            DynamicMaskData data = DynamicMaskManagement.GetDynamicMaskData(mask.ID, 0, 0, UserManagement.GetUserData("admin"), false);
            // The current row is loaded from the single key in SingleListFieldValues, so it is an
            // existing row and not a new one.
            data.CurrentRowValues = DynamicMaskManagement.GetCurrentRowFieldsValues(data, 0, data.SingleListFieldValues.Keys.Single());
            // The message is reset so that it holds only the validation's text.
            message = "";
            // The new-rows check is skipped for an old row.
            Assert.False(DynamicMaskManagement.ValidateConsistencyChecks(data, ref message));
            // Failures are numbered; only the All Records check on the empty Serial fails, giving
            // a single entry.
            Assert.Equal("1) Serial is missing", message);

            Assert.True(DynamicMaskManagement.RemoveConsistencyCheck(never, ref message), message);
            // Removing one of three checks leaves two.
            Assert.Equal(2, DynamicMaskManagement.GetConsistencyChecks(tab.ID).Count);
        }

        [Fact]
        public void ProtectorRecordTypesAndNonComplianceCategories()
        {
            string table = Database.Unique("Sources"), major = Database.Unique("Safety ");
            // A protector row for this table name and the value 4; GetProtector matches both
            // values, so 5 finds none.
            Database.Execute("INSERT INTO [Protector] VALUES ('" + table + "', 4, 'Cannot delete', 'Cannot rename')");
            Assert.NotNull(DynamicMaskManagement.GetProtector(table, 4));
            Assert.Null(DynamicMaskManagement.GetProtector(table, 5));
            // Record types are keyed by name in this order.
            Assert.Equal(new[] { "All Records", "New Records", "Old Records" }, DynamicMaskManagement.GetRecordTypes().Keys);

            Database.Execute("INSERT INTO [Non-Compliance Major Category] ([Major Category Name]) VALUES ('" + major + "')");
            // Both categories are inserted in one statement by joining the new major category row
            // with a VALUES list.
            Database.Execute("INSERT INTO [Non-Compliance Category] ([Category Name], [FK Non-Compliance Major Category ID]) SELECT c, [PK Non-Compliance Major Category ID] " +
                "FROM [Non-Compliance Major Category], (VALUES ('Shielding'), ('Labels')) v(c) WHERE [Major Category Name] = '" + major + "'");
            // Major categories map names to IDs.
            int id = DynamicMaskManagement.GetNonComplianceMajorCategories()[major];
            // Categories come back as Labels, Shielding, the reverse of their insert order.
            Assert.Equal(new[] { "Labels", "Shielding" }, DynamicMaskManagement.GetNonComplianceCategoriesByMajorCategoryID(id).Keys);
        }
    }
}
