/*
 * Tests the search layer. It covers configurable search items, whose definitions hold a SELECT
 * that runs with the search text and user ID. It also covers RADEV event searches that merge rows
 * sharing an IAEA event ID and sort them, saved search criteria, RADEV report tables filtered by a
 * criteria object, and sealed-source activity decay. Fixture rows are inserted with raw SQL under
 * unique names and read back through SearchManagement, RADEVSearch, RADEVTable or
 * SealedSourceData. Several queries use inline VALUES tables so the merging can be checked without
 * stored events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVIA.Common;
using SOLLAVIA.Common.RADEVClasses;
using SOLLAVIA.Common.RADEVSearchClasses;
using SOLLAVIA.DataAccessLayer;
using Xunit;

namespace SOLLAVIA.Tests
{
    public class SearchTests
    {

        [Fact]
        public void SearchItemsFindRowsAndAreDeleted()
        {
            // Two definitions are registered under one unique item name; they come back keyed by
            // definition name in the order they were added.
            string message = "", item = Database.Unique("Users ");
            // The statement uses @SearchText and @UserID, which are filled from the Search
            // object's SearchText and UserID.
            SearchManagement.AddSearchItem(item, "User name", "Input", "Users", 0,
                "SELECT [PK User ID], [User Name] FROM [User] WHERE [User Name] LIKE '%' || @SearchText || '%' AND @UserID > 0");
            SearchManagement.AddSearchItem(item, "Email", "Input", "Users", 0, "SELECT [Email], [PK User ID] FROM [User]");
            Assert.Contains(item, SearchManagement.GetSearchItems().Keys);
            Dictionary<string, SearchDefinition> definitions = SearchManagement.GetSearchDefinitionsBySearchItem(item);
            Assert.Equal(new[] { "User name", "Email" }, definitions.Keys);

            // Results are keyed by the first column, so SearchResult[1] is the name of the user
            // whose key is 1, found because "dmi" occurs inside it.
            Search search = new Search { SearchDefinition = definitions["User name"], SearchText = "dmi", UserID = 1 };
            Assert.True(SearchManagement.SearchInDB(search, ref message), message);
            Assert.Equal("admin", search.SearchResult[1]);
            // The first column must be the int key.
            search.SearchDefinition = definitions["Email"];
            // The Email statement starts with a text column, so SearchInDB returns false and the
            // message reports a wrong SELECT.
            Assert.False(SearchManagement.SearchInDB(search, ref message));
            Assert.StartsWith("Wrong search SELECT!", message);

            // DeleteSearchItem takes a definition ID, so only the Email definition goes and the
            // item keeps User name.
            SearchManagement.DeleteSearchItem(definitions["Email"].ID);
            Assert.Equal(new[] { "User name" }, SearchManagement.GetSearchDefinitionsBySearchItem(item).Keys);
        }

        [Fact]
        public void RadevSearchGroupsPracticesOfAnEventAndSavesCriteria()
        {
            string region = Database.Unique("Region ");
            // An event with a unique region must make the region list include that region.
            Database.Execute("INSERT INTO [RADEV Event Master] ([IAEAEventID], [Region]) VALUES ('" + Database.Unique("E-") + "', '" + region + "')");
            Assert.Contains(region, RADEVSearch.GetValueList("[RADEV List - Regions]()").Values);
            // GetValueListFromQuery maps the first column to the second, so key 7 reads South.
            Assert.Equal("South", RADEVSearch.GetValueListFromQuery("SELECT 7 AS ID, 'South' AS Name")[7]);

            // Three rows, two of them sharing event 2010-3. Rows with the same IAEA event ID merge
            // into one, and their differing practices and statuses are joined with ", ".
            List<RADEVRow> rows = RADEVSearch.GetRadevSearchResult("SELECT * FROM (VALUES (1, '2010-3', 'Lab A', '2010-02-01', 'Ir-192', 'Radiography', 'Open'), " +
                "(2, '2010-3', 'Lab A', '2010-02-01', 'Ir-192', 'Gauging', 'Closed'), (3, '2010-12', 'Lab B', '2010-01-01', 'Co-60', 'Gauging', 'Open')) " +
                "t(ID, IAEAEventID, Fasilityname, EventDate, Radiationsource, SpecificPractice, ReportStatus)");
            // With false the order is 2010-3 before 2010-12, which ordinal text order would
            // reverse; passing true turns the order round.
            rows.Sort(new RADEVRowComparer("EventID", false));
            Assert.Equal(new[] { "2010-3 Radiography, Gauging Open, Closed", "2010-12 Gauging Open" },
                rows.Select(r => r.EventID + " " + r.SpecificPractice + " " + r.ReportStatus));
            rows.Sort(new RADEVRowComparer("EventID", true));
            Assert.Equal(new[] { "2010-12", "2010-3" }, rows.Select(r => r.EventID));
            // Events without an IAEA event ID stay apart.
            Assert.Equal(2, RADEVSearch.GetRadevSearchResult("SELECT * FROM (VALUES (4, NULL, 'Lab C', '2011-01-01', 'Cs-137', 'Gauging', 'Open'), " +
                "(5, NULL, 'Lab D', '2012-01-01', 'Am-241', 'Logging', 'Open')) t(ID, IAEAEventID, Fasilityname, EventDate, Radiationsource, SpecificPractice, ReportStatus)").Count);

            // Criteria are saved under the region name, their ID is read back by SQL, and
            // GetSavedSearch returns the stored text; an ID with no row gives null.
            RADEVSearch.SaveSearchCriterias(region, "Region = " + region);
            int id = (int)Database.Scalar("SELECT [ID] FROM RADEVSearchCriterias WHERE [Name] = '" + region + "'");
            Assert.Equal("Region = " + region, RADEVSearch.GetSavedSearch(id));
            Assert.Null(RADEVSearch.GetSavedSearch(-1));
        }

        [Fact]
        public void RadevReportTablesAreReadAndFilteredByCriteria()
        {
            string id = Database.Unique("E-");
            // The event gets a row of its own in each linked report table, plus a row for another
            // event ID, so every report has to filter by event.
            Database.Execute("INSERT INTO [RADEV Event Master] ([IAEAEventID], [EventDate], [Region], [ExtWidespread], [GeneralUseSector], [SpecificPractice]) " +
                "VALUES ('" + id + "', '2026-02-01', 'North', true, 'Industrial', 'Radiography')");
            foreach (string table in new[] { "Event Persons Dosimetry", "Radiation Generators", "Radiation Devices", "Event Consequences", "Event Causes" })
                Database.Execute("INSERT INTO [RADEV " + table + "] ([IAEAEventID]) VALUES ('" + id + "'), ('other')");
            // Two radiation sources belong to the event, but only one has the device Camera, so
            // the criteria's DeviceName narrows the source report to one row.
            Database.Execute("INSERT INTO [RADEV Radiation Sources] ([IAEAEventID], [Nuclide], [DeviceName]) VALUES ('" + id + "', 'Ir-192', 'Camera'), ('" + id + "', 'Co-60', 'Gauge')");
            RADEVCriterias criterias = new RADEVCriterias { IAEAEventID = id, DeviceName = "Camera" };

            // Every report created by name must return exactly one row for these criteria: the
            // event's own row in each linked table, and only the Camera source.
            foreach (string report in new[] { "EventWorkPublicDosimetry", "RadiationGenerator", "RadiationDevice", "RadiationSource", "EventWorkerPublicType", "EventWorkerPublicCauses" })
            {
                RADEVTable table = RADEVTable.CreateTable("sql", report);
                Assert.Single((List<RADEVTable>)table.GetDataList(criterias));
            }
            // The master report returns all events through GetData and filters by region, practice
            // or a date range; the event's date falls outside the range given in the last check.
            RADEVTable master = RADEVTable.CreateTable("sql", "EventMaster");
            Assert.Contains(master.GetData(), e => e.IAEAEventID == id);
            Assert.Contains((List<RADEVTable>)master.GetDataList(new RADEVCriterias { IAEARegion = "North" }), e => e.IAEAEventID == id);
            Assert.Contains((List<RADEVTable>)master.GetDataList(new RADEVCriterias { SpecificPractice = "Radiography" }), e => e.IAEAEventID == id);
            Assert.DoesNotContain((List<RADEVTable>)master.GetDataList(new RADEVCriterias { StartDate = new DateTime(2026, 3, 1), EndDate = new DateTime(2026, 4, 1) }), e => e.IAEAEventID == id);

            // CreateTable throws a plain Exception, with distinct messages, for an unknown
            // provider and for an unknown report name.
            Assert.Equal("Don't support this provider", Assert.Throws<Exception>(() => RADEVTable.CreateTable("oracle", "EventMaster")).Message);
            Assert.Equal("Don't support this report", Assert.Throws<Exception>(() => RADEVTable.CreateTable("sql", "Unknown")).Message);
        }

        [Fact]
        public void SealedSourceActivityHalvesAfterOneHalfLife()
        {
            string isotope = Database.Unique("Co-60 "), number = Database.Unique("RA-");
            // The nuclide has a half-life of 10 days and the source measures 800 GBq, while the
            // calculation date passed to SealedSource lies ten days after the activity date. One
            // half-life therefore passes: 800 × 2^(−10/10) = 400.
            Database.Execute("INSERT INTO [Nuclide] ([Isotope], [Half Life], [FK Time Interval ID]) SELECT '" + isotope + "', 10, [PK Time Interval ID] FROM [Time Interval] WHERE [Interval] = 'day'");
            Database.Execute("INSERT INTO [Sealed Source] ([Regulatory Authority Source No], [Activity], [Activity Date], [FK Activity Unit ID]) " +
                "SELECT '" + number + "', 800, '2026-01-01', [PK Activity Unit ID] FROM [Activity Unit] WHERE [Name] = 'GBq'");
            Database.Execute("INSERT INTO [Sealed Source Nuclide] SELECT [PK Sealed Source ID], (SELECT [PK Nuclide ID] FROM [Nuclide] WHERE [Isotope] = '" + isotope + "') " +
                "FROM [Sealed Source] WHERE [Regulatory Authority Source No] = '" + number + "'");

            SealedSource source = null;
            // SealedSourceData is opened for the admin user's ID and scanned for the inserted
            // source number; the using block disposes it after the loop.
            using (SealedSourceData data = new SealedSourceData(UserManagement.GetUserData("admin").ID))
                while (data.Reader.Read())
                    if ((string)data.Reader["Regulatory Authority Source No"] == number)
                        source = new SealedSource(data.Reader, new DateTime(2026, 1, 11));
            // Activities are shown in scientific notation with two decimals and the unit name, and
            // the nuclide text joins isotope, half-life and interval name.
            Assert.Equal("8.00E+002 GBq", source.Activity);
            Assert.Equal("4.00E+002 GBq", source.CalculationActivity);
            Assert.Equal(isotope + ", having a halflife of 10 day(s)", source.Nuclide);
        }
    }
}
