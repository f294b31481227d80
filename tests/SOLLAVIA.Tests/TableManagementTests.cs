/*
 * Tests custom table management. Tables and fields defined through TableManagement are checked
 * both in its own dictionaries and in the real database columns that information_schema reports.
 * NewField and AddTable are public static helpers that build fields and tables the way the table
 * pages do; AddTable returns the table reloaded with related fields, so callers see stored IDs and
 * foreign key names. The facts cover lookup lists, group acceptance, field order, renaming and
 * removal, lookup link tables, validation twins, history tables and the emptiness checks.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using SOLLAVIA.Common.DynamicMaskManagement;
using SOLLAVIA.Common.TableManagement;
using SOLLAVIA.DataAccessLayer;
using Xunit;

namespace SOLLAVIA.Tests
{
    public class TableManagementTests
    {

        public static Field NewField(string name, string type, string size, Table related, int order)
        {
            // Every field starts as Suggested; type, size and necessity are all set through their
            // text properties, as the page does.
            Field field = new Field { Name = name, RelatedTable = related, Order = order };
            // The page offers the types that TableManagement loads.
            field.TypeText = TableManagement.FieldTypes[type].VisibleName;
            field.SizeText = size;
            field.NecessityText = "Suggested";
            return field;
        }

        /// <summary>Adds a custom table with the given fields, as the table pages do.</summary>
        public static Table AddTable(string name, bool needsValidation, params Field[] fields)
        {
            // Each add asserts success, so a failing field stops the test with the returned
            // reason. The table.ID used for the reload is the one AddTable leaves on the object.
            string message = "";
            Table table = new Table { Name = name, NeedsValidation = needsValidation };
            table.TypeText = TableManagement.TableTypes["Single"].VisibleName;
            // The table joins the Custom Tables group as type Single, and the remaining options
            // are passed as null, 0 or false.
            Assert.True(TableManagement.AddTable(table, TableManagement.TableGroups["Custom Tables"], null, 0, null, null, false, false, ref message), message);
            foreach (Field field in fields)
                Assert.True(TableManagement.AddField(table, field, ref message), message);
            return TableManagement.GetTableWithRelatedFieldsByTableID(table.ID);
        }

        /// <summary>
        /// Counts the columns of a table by its lowercased name, so a table that does not exist
        /// gives 0.
        /// </summary>
        private static long Columns(string table)
        {
            return Convert.ToInt64(Database.Scalar("SELECT COUNT(*) FROM information_schema.columns WHERE table_name = lower('" + table + "')"));
        }

        [Fact]
        public void LookupsAreLoaded()
        {
            // Each lookup must hold one entry per enum member, so an enum value without a matching
            // row makes these counts differ.
            Assert.Equal(Enum.GetNames(typeof(Field.FieldType)).Length, TableManagement.FieldTypes.Count);
            // Numeric field sizes come back in this order.
            Assert.Equal(new[] { "Integer", "Rational", "Scientific", "Time Interval", "Year" }, TableManagement.GetFieldSizesByFieldType(Field.FieldType.Numeric).Keys);
            Assert.Equal(3, TableManagement.NecessityTypes.Count);
            Assert.Equal(Enum.GetNames(typeof(DynamicMask.DynamicMaskType)).Length, DynamicMask.DynamicMaskTypesDictionary.Count);
        }

        [Fact]
        public void TableGroupIsAccepted()
        {
            // The group flag is set to false and saved, checked through a fresh read of
            // TableGroups, and then set back to true and checked again.
            string message = "";
            TableGroup group = TableManagement.TableGroups["Custom Tables"];
            group.Accepted = false;
            Assert.True(TableManagement.SaveTableGroup(group, ref message), message);
            Assert.False(TableManagement.TableGroups["Custom Tables"].Accepted);
            group.Accepted = true;
            TableManagement.SaveTableGroup(group, ref message);
            Assert.True(TableManagement.TableGroups["Custom Tables"].Accepted);
        }

        [Fact]
        public void TablesAndFieldsWithTheirRealTables()
        {
            string message = "", nuclide = Database.Unique("Nuclide"), sources = Database.Unique("Sources");
            // The related table is created first so the lookup fields can point at it.
            Table related = AddTable(nuclide, false, NewField("Nuclide Name", "Text", "Small (50)", null, 1));
            Table table = AddTable(sources, true, NewField("Serial", "Text", "Medium (128)", null, 1), NewField("Made", "Date", "", null, 2),
                NewField("Nuclide", "Lookup", "", related, 3), NewField("Other Nuclides", "Multiple Lookup", "", related, 4));

            Assert.Equal(new[] { "Serial", "Made", "Nuclide", "Other Nuclides" }, table.Fields.Keys);
            // The single lookup's key column is named FK Nuclide ID, and the field keeps a
            // reference to the related table by its unique name.
            Assert.Equal("FK Nuclide ID", table.Fields["Nuclide"].ForeignKeyFieldName);
            Assert.Equal(nuclide, table.Fields["Nuclide"].RelatedTable.Name);
            Assert.Contains(sources, TableManagement.GetCustomTablesByTableGroup(TableManagement.TableGroups["Custom Tables"]).Keys);
            Assert.Equal(sources, TableManagement.GetTableByTableID(table.ID).Name);
            // [PK] and time stamp, Serial, Made, [FK Nuclide ID]; the twin adds its key, the user and the status.
            Assert.Equal(5, Columns(sources));
            Assert.Equal(8, Columns(sources + " Validation"));
            // The multiple lookup gets a link table named after both tables, holding three
            // columns.
            Assert.Equal(3, Columns(sources + " " + nuclide));

            // The order values are swapped and each field is saved separately; the reload below
            // lists Made first.
            Field serial = table.Fields["Serial"], made = table.Fields["Made"];
            serial.Order = 2;
            made.Order = 1;
            Assert.True(TableManagement.SaveFieldOrder(serial, ref message), message);
            Assert.True(TableManagement.SaveFieldOrder(made, ref message), message);
            // SaveField renames the real column as well, which the information_schema check below
            // confirms; the query name is saved by a call of its own.
            serial.Name = "Serial Number";
            Assert.True(TableManagement.SaveField(serial, ref message), message);
            serial.QueryName = "Serial Query";
            Assert.True(TableManagement.SaveFieldQueryName(serial, ref message), message);
            // Two fields look up Nuclide, so the multiple lookup's key is named after the field and follows its new name in both link tables.
            Field others = table.Fields["Other Nuclides"];
            others.Name = "Others";
            Assert.True(TableManagement.SaveField(others, ref message), message);
            Assert.Equal(2, Database.Scalar("SELECT COUNT(*) FROM information_schema.columns WHERE column_name = 'fk others id' AND table_name LIKE lower('" + sources + " " + nuclide + "%')"));
            // Removing the multiple lookup drops its link table, so that table's column count
            // falls to 0.
            Assert.True(TableManagement.RemoveField(others, ref message), message);

            table = TableManagement.GetTableByTableID(table.ID);
            Assert.Equal(new[] { "Made", "Serial Number", "Nuclide" }, table.Fields.Keys);
            Assert.Equal("Serial Query", TableManagement.GetFieldByID(serial.ID).QueryName);
            Assert.Equal(1, Database.Scalar("SELECT COUNT(*) FROM information_schema.columns WHERE column_name = 'serial number' AND table_name = lower('" + sources + "')"));
            Assert.Equal(0, Columns(sources + " " + nuclide));

            // The XML export lists the table's fields as child nodes in their saved order, under
            // the new name.
            XmlNode xml = TableManagement.GetTableAndFieldXml().SelectSingleNode("/Tables/Table[@Name='" + sources + "']");
            Assert.Equal("Made,Serial Number,Nuclide", string.Join(",", xml.ChildNodes.Cast<XmlNode>().Select(n => n.Attributes["Name"].Value)));

            // The table holding the lookups is removed before the table they point at; afterwards
            // neither the columns nor the dictionary entry remain.
            Assert.True(TableManagement.RemoveTable(table, ref message), message);
            Assert.True(TableManagement.RemoveTable(related, ref message), message);
            Assert.Equal(0, Columns(sources));
            Assert.DoesNotContain(sources, TableManagement.AllTables.Keys);
        }

        [Fact]
        public void HistoryTableAndEmptinessChecks()
        {
            string message = "", name = Database.Unique("Inspections");
            Table table = AddTable(name, false, NewField("Note", "Text", "Large (256)", null, 1), NewField("Count", "Numeric", "Integer", null, 2));
            // A new table has no rows and an empty Note column; a single inserted row flips both
            // checks.
            Assert.False(TableManagement.IsTableContainData(table));
            Assert.True(TableManagement.IsEmptyFelds(name, "Note"));
            Database.Execute("INSERT INTO [" + name + "] ([Note], [Count]) VALUES ('first', 3)");
            Assert.True(TableManagement.IsTableContainData(table));
            Assert.False(TableManagement.IsEmptyFelds(name, "Note"));
            // A field of a table that holds data can be removed.
            Assert.True(TableManagement.RemoveField(table.Fields["Count"], ref message), message);
            // The remaining column keeps the value it held before the removal.
            Assert.Equal("first", Database.Scalar("SELECT [Note] FROM [" + name + "]"));

            // A field becomes Required only once no row holds NULL in it; then its column refuses NULL.
            Database.Execute("INSERT INTO [" + name + "] ([Note]) VALUES (NULL)");
            Field note = table.Fields["Note"];
            note.NecessityText = "Required";
            // The NULL row inserted above makes SaveField return false with an explanatory
            // message. Once that row is filled, the same save succeeds.
            Assert.False(TableManagement.SaveField(note, ref message));
            Assert.StartsWith("It is not possible to change a necessity type to Required", message);
            Database.Execute("UPDATE [" + name + "] SET [Note] = 'second' WHERE [Note] IS NULL");
            Assert.True(TableManagement.SaveField(note, ref message), message);
            // After the change to Required, the insert fails at the server with a SqlException
            // whose number is checked rather than its text.
            Assert.Equal(515, Assert.Throws<SqlException>(() => Database.Execute("INSERT INTO [" + name + "] ([Note]) VALUES (NULL)")).Number);

            // Creating history turns the table into type WithHistory; the history table is loaded
            // by the name the table reports and is marked as a history table.
            Assert.True(TableManagement.CreateHistoryTable(table, ref message), message);
            table = TableManagement.GetTableByTableID(table.ID);
            Assert.Equal(Table.TableType.WithHistory, table.Type);
            Table history = TableManagement.GetTableWithRelatedFieldsByTableName(table.HistoryTableName);
            Assert.True(history.HistoryTable);
            // The history table holds the same user field as the live table, Note, as its only
            // field.
            Assert.Equal(new[] { "Note" }, history.Fields.Keys);
            Assert.Equal(4, Columns(name + " History"));
            // Rows kept only in the history table are data too.
            Database.Execute("DELETE FROM [" + name + "]");
            Database.Execute("INSERT INTO [" + name + " History] ([Note]) VALUES ('old')");
            // IsTableContainData also looks at the history table, so the live table being empty is
            // not enough to report no data.
            Assert.True(TableManagement.IsTableContainData(table));
        }
    }
}
