/*
 * Exercises data entry through dynamic masks against a live database. SourcesMask builds a nuclide
 * table with fixed keys and a sources table whose mask has a text, a date, a single lookup and a
 * multiple lookup field. NewRow fills a fresh row the way the mask page does, and Load reads a
 * saved row back by key. The tests chain these helpers with DynamicMaskManagement calls, then
 * check the effects by reading tables, the change history from LoggingSystem, or reloaded field
 * values. Every table and query name goes through Database.Unique, so runs do not collide with
 * earlier data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using SOLLAVIA.Common.DynamicMaskManagement;
using SOLLAVIA.Common.MessageManagement;
using SOLLAVIA.Common.TableManagement;
using SOLLAVIA.Common.UserManagement;
using SOLLAVIA.DataAccessLayer;
using Xunit;

namespace SOLLAVIA.Tests
{
    public class DataEntryTests
    {

        /// <summary>
        /// Looks up the "admin" user again on every access instead of keeping one copy.
        /// </summary>
        private static UserData Admin { get { return UserManagement.GetUserData("admin"); } }

        [Fact]
        public void ParentLookupKeepsTheVisibleValuesOfItsChildren()
        {
            // The last constructor argument links city to country as its parent; only the lookup
            // values matter here, so the other arguments are left empty.
            FieldData country = new FieldData(new Field { Name = "Country" }, "", 0, "", null, null, null);
            FieldData city = new FieldData(new Field { Name = "City" }, "", 0, "", null, null, country);
            city.LookupValues = new Dictionary<int, string> { { 1, "Vienna" } };
            country.LookupValues = new Dictionary<int, string> { { 2, "Austria" } };
            // Keys are the field name in square brackets followed by the lookup key, so the parent
            // shows its own entry 2 and its child's entry 1; sorting keeps dictionary order out of
            // the check.
            Assert.Equal(new[] { "[City]1", "[Country]2" }, country.VisibleLookupValues.Keys.OrderBy(k => k));
            city.LookupValues = new Dictionary<int, string> { { 3, "Graz" } };
            // After the child's dictionary is replaced, the parent reports [City]3 and no longer
            // [City]1, so it reads its children's current values rather than an earlier copy.
            Assert.Equal(new[] { "[City]3", "[Country]2" }, country.VisibleLookupValues.Keys.OrderBy(k => k));
        }

        /// <summary>A table of nuclides (keys 101 to 103) and a table of sources with its mask: Serial, Made, Nuclide, Others.</summary>
        public static Mask SourcesMask(string sources, bool needsValidation, out Table nuclides)
        {
            // The nuclide table gets a unique name and one text column; its key column is named
            // "PK <table> ID", which the insert below relies on.
            nuclides = TableManagementTests.AddTable(Database.Unique("Nuclide"), false, TableManagementTests.NewField("Nuclide Name", "Text", "Small (50)", null, 1));
            // Explicit keys 101 to 103 let the tests pick lookups by number, e.g. 101 is Co-60.
            Database.Execute("INSERT INTO [" + nuclides.Name + "] ([PK " + nuclides.Name + " ID], [Nuclide Name]) VALUES (101, 'Co-60'), (102, 'Cs-137'), (103, 'Am-241')");
            // Both lookup fields point at the nuclide table: Nuclide keeps one key in the sources
            // row, while Others keeps any number through a link table, as the checks after the
            // edit below show.
            return MaskDefinitionTests.AddTableWithMask(sources, needsValidation,
                TableManagementTests.NewField("Serial", "Text", "Small (50)", null, 1), TableManagementTests.NewField("Made", "Date", "", null, 2),
                TableManagementTests.NewField("Nuclide", "Lookup", "", nuclides, 3), TableManagementTests.NewField("Others", "Multiple Lookup", "", nuclides, 4));
        }

        /// <summary>Loads a mask for a new row and fills its fields, as the mask page does.</summary>
        public static DynamicMaskData NewRow(Mask mask, UserData user, string serial, string made, int nuclide, params int[] others)
        {
            string message = "";
            DynamicMaskData data = DynamicMaskManagement.GetDynamicMaskData(mask.ID, 0, 0, user, true);
            // Key 0 names no stored row; CreateNewRecord then prepares the fields for a new
            // record.
            data.CurrentRowValues = DynamicMaskManagement.GetCurrentRowFieldsValues(data, 0, 0);
            DynamicMaskManagement.CreateNewRecord(data);
            // Lookup lists must be loaded before the Others keys below are mapped through
            // LookupValues; on failure the returned message becomes the assertion text.
            Assert.True(DynamicMaskManagement.GetLookupValues(data, ref message), message);
            // Indexing by field name lets the four fields be set by name; two fields with the same
            // name would make ToDictionary throw.
            Dictionary<string, FieldData> fields = data.CurrentRowValues.ToDictionary(f => f.Field.Name);
            fields["Serial"].Value = serial;
            fields["Made"].Value = made;
            // Callers pass 0 to leave the single lookup unchosen, as
            // SaveRefusedByAConsistencyCheckWritesNothing does.
            fields["Nuclide"].CurrentLookupValue = nuclide;
            // Each chosen key is paired with its display text from the loaded list, e.g. 101
            // becomes Co-60; a key missing from that list throws KeyNotFoundException.
            fields["Others"].NewMultiLookupValues = others.ToDictionary(k => k, k => fields["Others"].LookupValues[k]);
            return data;
        }

        public static DynamicMaskData Load(Mask mask, int key)
        {
            // Unlike NewRow, this always loads as Admin with the flag false and asks for the
            // stored row with the given key.
            DynamicMaskData data = DynamicMaskManagement.GetDynamicMaskData(mask.ID, 0, 0, Admin, false);
            data.CurrentRowValues = DynamicMaskManagement.GetCurrentRowFieldsValues(data, 0, key);
            return data;
        }

        [Fact]
        public void RecordIsCreatedEditedWithItsHistoryAndDeleted()
        {
            string message = "", sources = Database.Unique("Sources");
            Table nuclides;
            Mask mask = SourcesMask(sources, false, out nuclides);
            // Serial S-1, made 1 March 2026, nuclide 101 (Co-60) and others 101 and 102 (Co-60,
            // Cs-137).
            DynamicMaskData data = NewRow(mask, Admin, "S-1", "2026-03-01", 101, 101, 102);
            // The expected order is by name, not by key: Am-241 comes first although its key is
            // 103.
            Assert.Equal(new[] { "Am-241", "Co-60", "Cs-137" }, data.CurrentRowValues.Single(f => f.Field.Name == "Nuclide").LookupValues.Values);
            Assert.True(DynamicMaskManagement.SaveChanges(data, Message.ModificationType.Add, Message.ModificationType.Add, ref message), message);
            // The save writes the new key into CurrentRowKeyValue; it is kept with the table ID
            // for the history and the reloads below.
            int key = data.CurrentRowKeyValue, tableID = data.DynamicMask.Table.ID;
            Assert.True(key > 0);
            // The link rows are read back inside the save's transaction, and each logged with its lookup.
            Func<IEnumerable<string>> othersHistory = () => new LoggingSystem().LoadHistory(tableID, key).Where(h => (string)h["Field Name"] == "Others")
                .Select(h => (Message.ModificationType)(int)h["Operation"] + " " + h["Field Value"]).OrderBy(h => h);
            // Each link row appears once as an Add carrying the nuclide's name, not its key.
            Assert.Equal(new[] { "Add Co-60", "Add Cs-137" }, othersHistory());

            // Reloading checks what the database stored rather than what the in-memory object
            // still holds.
            data = Load(mask, key);
            Assert.Equal(new[] { "S-1" }, data.SingleListFieldValues.Values);
            Dictionary<string, FieldData> fields = data.CurrentRowValues.ToDictionary(f => f.Field.Name);
            // The date is compared after parsing, so the text format of the field value does not
            // matter.
            Assert.Equal(new DateTime(2026, 3, 1), DateTime.Parse(fields["Made"].Value));
            Assert.Equal("Co-60", fields["Nuclide"].CurrentLookupText);
            Assert.Equal(new[] { 101, 102 }, fields["Others"].SelectedMultiLookupValues.Keys.OrderBy(k => k));

            // A lookup of 0 is stored as NULL; {101, 102} to {102, 103} inserts 103 and deletes 101.
            fields["Serial"].Value = "S-2";
            fields["Nuclide"].CurrentLookupValue = 0;
            fields["Others"].NewMultiLookupValues = new Dictionary<int, string> { { 102, "Cs-137" }, { 103, "Am-241" } };
            Assert.True(DynamicMaskManagement.SaveChanges(data, Message.ModificationType.Edit, Message.ModificationType.Edit, ref message), message);
            // Only this one row exists, so the scalar reads its Nuclide column, which must now be
            // NULL.
            Assert.Equal(DBNull.Value, Database.Scalar("SELECT [FK Nuclide ID] FROM [" + sources + "]"));
            // The link table is named from the sources and nuclide table names joined by a space,
            // with each chosen key in [FK Others ID]; string_agg with ORDER BY gives a fixed order
            // to compare.
            Assert.Equal("102,103", Database.Scalar("SELECT string_agg([FK Others ID]::text, ',' ORDER BY 1) FROM [" + sources + " " + nuclides.Name + "]"));

            // The two earlier entries remain; the edit logs only its changes, Add Am-241 and
            // Delete Co-60, while the kept Cs-137 is not logged again.
            Assert.Equal(new[] { "Add Am-241", "Add Co-60", "Add Cs-137", "Delete Co-60" }, othersHistory());
            List<Dictionary<string, object>> history = new LoggingSystem().LoadHistory(tableID, key);
            // The operation is not checked, so any history entry for Nuclide naming Co-60
            // satisfies this, whichever save wrote it.
            Assert.Contains(history, h => (string)h["Field Name"] == "Nuclide" && (string)h["Field Value"] == "Co-60");
            // The serial change is logged as an Edit carrying the new value.
            Assert.Contains(history, h => (string)h["Field Name"] == "Serial" && (string)h["Field Value"] == "S-2"
                && (int)h["Operation"] == (int)Message.ModificationType.Edit);

            // A fresh load gives DeleteRecord the stored row; the count below expects the table to
            // be empty afterwards.
            data = Load(mask, key);
            Assert.True(DynamicMaskManagement.DeleteRecord(data, ref message), message);
            Assert.Equal(0, Database.Scalar("SELECT COUNT(*) FROM [" + sources + "]"));
        }

        [Fact]
        public void SaveRefusedByAConsistencyCheckWritesNothing()
        {
            string message = "", sources = Database.Unique("Sources");
            Table nuclides;
            Mask mask = SourcesMask(sources, false, out nuclides);
            // The function returns one row when Made falls before 2000-01-01 and no rows
            // otherwise; its name comes from the sources table, so each run gets its own.
            Database.Execute("CREATE FUNCTION [" + sources + " Old](made text) RETURNS TABLE (n int) LANGUAGE sql AS $$ SELECT 1 WHERE made::date < '2000-01-01' $$");
            // The query name passes the Made field to the function; the message is what validation
            // reports for this check.
            ConsistencyCheck check = new ConsistencyCheck { QueryName = sources + " Old(Made)", Message = "Too old" };
            // The check is bound to new records through the visible name of the "New Records"
            // record type.
            check.TypeText = DynamicMaskManagement.GetRecordTypes()["New Records"].VisibleName;
            DynamicMask tab = DynamicMaskManagement.GetDynamicMasks(mask.ID)[0];
            Assert.True(DynamicMaskManagement.AddConsistencyCheck(tab, check, ref message), message);

            // 1999-12-31 is one day before the cutoff, so the function returns a row for this
            // record.
            DynamicMaskData data = NewRow(mask, Admin, "S-9", "1999-12-31", 0);
            // Cleared so the assertion below sees only what the validation writes.
            message = "";
            // As on the mask page, the save runs only when validation passes; here it must not
            // run.
            if (DynamicMaskManagement.ValidateConsistencyChecks(data, ref message))
                DynamicMaskManagement.SaveChanges(data, Message.ModificationType.Add, Message.ModificationType.Add, ref message);
            // Failed checks are reported numbered, here the single one as "1) Too old".
            Assert.Equal("1) Too old", message);
            Assert.Equal(0, Database.Scalar("SELECT COUNT(*) FROM [" + sources + "]"));
        }

        [Fact]
        public void LookupsThroughQueriesAndTheSession()
        {
            string message = "", sources = Database.Unique("Sources");
            Table nuclides;
            Mask mask = SourcesMask(sources, false, out nuclides);
            // The query keeps nuclides whose key exceeds its Above argument plus 100.
            Query choices = QueryTests.AddQuery(Database.Unique("Nuclides "), Query.QueryType.Query,
                "SELECT [PK " + nuclides.Name + " ID], [Nuclide Name] FROM [" + nuclides.Name + "] WHERE [PK " + nuclides.Name + " ID] > @Above + 100");
            Assert.True(TableManagement.CreateQuery(choices, ref message), message);
            // The autogeneration query builds a serial from the Facility parameter, e.g. 7 gives
            // RAN-7.
            Query ran = QueryTests.AddQuery(Database.Unique("Serial Number "), Query.QueryType.RanAutogeneration, "SELECT 'RAN-' || CAST(@Facility AS text)");
            ran.QueryParameters["Facility"].VisibleName = "Facility";
            TableManagement.SaveQueryParameter(ran.QueryParameters["Facility"], ref message);
            // The query is read back by ID before creation, so CreateQuery sees the saved
            // parameter.
            Assert.True(TableManagement.CreateQuery(TableManagement.GetQueryByQueryID(ran.ID), ref message), message);
            Table table = TableManagement.GetTableWithRelatedFieldsByTableName(sources);
            // The "(User)" suffix after the query name binds its parameter to the current user.
            table.Fields["Nuclide"].QueryName = choices.Name + "(User)";
            table.Fields["Serial"].QueryName = ran.Name;
            TableManagement.SaveFieldQueryName(table.Fields["Nuclide"], ref message);
            TableManagement.SaveFieldQueryName(table.Fields["Serial"], ref message);
            // The preselection kept in the session under "Preselected_RAN" supplies Facility 7 to
            // the autogeneration query.
            HttpContext.Current.Session["Preselected_RAN"] = new Dictionary<string, int> { { "Facility", 7 } };

            // Same steps as NewRow, stopping before any field is filled, so the generated serial
            // can be read.
            DynamicMaskData data = DynamicMaskManagement.GetDynamicMaskData(mask.ID, 0, 0, Admin, true);
            data.CurrentRowValues = DynamicMaskManagement.GetCurrentRowFieldsValues(data, 0, 0);
            DynamicMaskManagement.CreateNewRecord(data);
            Assert.True(DynamicMaskManagement.GetLookupValues(data, ref message), message);
            // The lookup query takes the current user (1); the RAN query the preselected facility.
            Assert.Equal(new[] { "Cs-137", "Am-241" }, data.CurrentRowValues.Single(f => f.Field.Name == "Nuclide").LookupValues.Values);
            // Serial holds the autogeneration result for the session's facility without the test
            // setting it.
            Assert.Equal("RAN-7", data.CurrentRowValues.Single(f => f.Field.Name == "Serial").Value);
        }

        [Fact]
        public void ListWithFilterByDateRangeAndDeleteFromList()
        {
            string message = "", sources = Database.Unique("Sources");
            Table nuclides;
            Mask mask = SourcesMask(sources, false, out nuclides);
            // A falls on 1 March at 18:30, B on 2 March and C on 27 February; the time on A probes
            // the end of the range.
            Database.Execute("INSERT INTO [" + sources + "] ([Serial], [Made]) VALUES ('A', '2026-03-01 18:30'), ('B', '2026-03-02'), ('C', '2026-02-27')");
            Query byDate = QueryTests.AddQuery(Database.Unique("Sources By Date "), Query.QueryType.Query,
                "SELECT [PK " + sources + " ID], [Serial], [Made] FROM [" + sources + "] WHERE [Made] BETWEEN @StartDate AND @EndDate");
            // Typing the two parameters as start and end of a dates range makes the mask build one
            // range filter from both, which the Single call below relies on.
            byDate.QueryParameters["StartDate"].Type = QueryParameter.QueryParameterType.DatesRangeStartDate;
            byDate.QueryParameters["EndDate"].Type = QueryParameter.QueryParameterType.DatesRangeEndDate;
            foreach (QueryParameter parameter in byDate.QueryParameters.Values)
                TableManagement.SaveQueryParameter(parameter, ref message);
            // Read back by ID so the saved parameter types are used when the query is created.
            byDate = TableManagement.GetQueryByQueryID(byDate.ID);
            Assert.True(TableManagement.CreateQuery(byDate, ref message), message);
            DynamicMask list = DynamicMaskManagement.GetDynamicMasks(mask.ID)[0];
            list.SetNewQuery(byDate);
            Assert.True(DynamicMaskManagement.SaveDynamicMask(list, ref message), message);
            // The mask's type is changed directly in the table before the mask is loaded for the
            // list calls below.
            Database.Execute("UPDATE [Dynamic Mask] SET [FK Dynamic Mask Type ID] = 2 WHERE [PK Dynamic Mask ID] = " + list.ID);

            DynamicMaskData data = DynamicMaskManagement.GetDynamicMaskData(mask.ID, 0, 0, Admin, false);
            // Single throws unless exactly one filter was built from the two parameters.
            DynamicMaskFilterData range = data.FiltersData.Values.Single();
            Assert.Equal(DynamicMaskFilter.FilterType.DatesRage, range.DynamicMaskFilter.Type);
            // The until-date covers its whole day.
            range.DateFrom = new DateTime(2026, 2, 28);
            // From 28 February to 1 March: C lies before the range and B after it, while A at
            // 18:30 on the last day still counts, giving only A.
            range.DateUntil = new DateTime(2026, 3, 1);
            // With both rows in range, the descending sort puts B before A.
            data.SortColumnNumber = 2;
            data.SortDirection = "DESC";
            DynamicMaskManagement.GetDataSetForListMask(data);
            // Column 1 of each result row is Serial.
            Assert.Equal(new[] { "A" }, data.DataSet.Tables[0].Rows.Cast<DataRow>().Select(r => r[1]));
            range.DateUntil = new DateTime(2026, 3, 2);
            DynamicMaskManagement.GetDataSetForListMask(data);
            Assert.Equal(new[] { "B", "A" }, data.DataSet.Tables[0].Rows.Cast<DataRow>().Select(r => r[1]));

            // Column 0 of the first row is B's key, passed as text; A and C remain afterwards.
            Assert.True(DynamicMaskManagement.DeleteRecordFromList(data, data.DataSet.Tables[0].Rows[0][0].ToString(), ref message), message);
            Assert.Equal(2, Database.Scalar("SELECT COUNT(*) FROM [" + sources + "]"));
        }
    }
}
