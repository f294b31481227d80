/*
 * Exercises the FillCustomQueryTableCL tool, which turns SQL functions named by script files into
 * an XML list of queries and rows of the query and query parameter tables. Helpers create PL/pgSQL
 * functions, mask rows with filters, and temporary script folders of empty files; Load runs one
 * query through Query.Create and renders its parameters as slash-separated strings. The tests run
 * either Program.Main as a whole or single steps, then compare the XML list, the rendered
 * parameters or rows read back with Database.Scalar. Mask filters and consistency-check rows
 * created beforehand decide how parameters are named and typed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using FillCustomQueryTableCL;
using SOLLAVIA.DataAccessLayer;
using Xunit;

namespace SOLLAVIA.Tests
{
    public class FillCustomQueryTableTests
    {
        private static readonly string connectionString = DataAccessUtilities.ConnectionString;

        private static void CreateFunction(string name, string arguments, string body)
        {
            // CREATE OR REPLACE lets reruns reuse a name; the quoted name in schema dbo keeps
            // spaces and case, and every body is wrapped between BEGIN and RETURN; END.
            Database.Execute("CREATE OR REPLACE FUNCTION dbo.\"" + name + "\"(" + arguments +
                ") RETURNS TABLE(n int) LANGUAGE plpgsql AS $f$\nBEGIN\n" + body + "\nRETURN;\nEND $f$");
        }

        /// <summary>A mask whose query is queryName, with filters given as name, order, query, table, visible.</summary>
        private static void CreateMask(string queryName, params object[][] filters)
        {
            // Ensures mask type 1 exists, removes any mask for the same query name and inserts a
            // fresh one, leaving one mask per query name.
            Database.Execute("INSERT INTO \"dynamic mask type\" VALUES (1) ON CONFLICT DO NOTHING; " +
                "DELETE FROM \"dynamic mask\" WHERE \"query name\" = '" + queryName + "'; " +
                "INSERT INTO \"dynamic mask\" (\"fk dynamic mask type id\", \"query name\") VALUES (1, '" + queryName + "')");
            // Each filter array is name, order, query, table, visible; a null query or table
            // becomes SQL NULL, and max of the key attaches the filter to the newest mask for the
            // query. Example: {"Facility", 2, null, 5, 1} gives order 2, no query, table 5,
            // visible 1.
            foreach (object[] f in filters)
                Database.Execute(string.Format("INSERT INTO \"dynamic mask filter\" (\"fk dynamic mask id\", \"dynamic mask filter name\", " +
                    "\"order\", \"query name\", \"fk table id\", \"visible on form\") SELECT max(\"pk dynamic mask id\"), '{0}', {1}, {2}, {3}, {4} " +
                    "FROM \"dynamic mask\" WHERE \"query name\" = '{5}'", f[0], f[1], f[2] == null ? "NULL" : "'" + f[2] + "'",
                    f[3] == null ? "NULL" : f[3], f[4], queryName));
        }

        private static string ScriptsFolder(params string[] files)
        {
            // A new GUID folder under the temp path holds the four subfolders; each listed file is
            // written empty, so only its path and name can matter.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            foreach (string sub in new[] { "Create Preselection Filters", "Create Queries", "Create Scripts", "Create Statistics" })
                Directory.CreateDirectory(Path.Combine(folder, sub));
            foreach (string file in files)
                File.WriteAllText(Path.Combine(folder, file), "");
            return folder;
        }

        private static List<string> ListedQueries(string queriesFile)
        {
            XmlDocument document = new XmlDocument();
            document.Load(queriesFile);
            // Each Query element becomes "Name : Type", sorted so the tests do not depend on the
            // order the tool writes.
            return document.GetElementsByTagName("Query").Cast<XmlElement>()
                .Select(e => e.GetAttribute("Name") + " : " + e.GetAttribute("Type")).OrderBy(s => s).ToList();
        }

        /// <summary>Loads one query as the tool does and renders it and its parameters.</summary>
        private static (Query query, List<string> parameters) Load(string type, string name)
        {
            string file = Path.GetTempFileName();
            // A one-entry queries list in a temp file makes Create load only this query.
            File.WriteAllText(file, "<Queries><Query Name=\"" + name + "\" Type=\"" + type + "\" /></Queries>");
            Query.InitQuery(connectionString);
            Parameter.InitParameter(connectionString);
            Query query = Query.Create(connectionString, file)[name];

            StringBuilder queries = new StringBuilder(), parameters = new StringBuilder();
            // The using blocks close both writers, flushing them, before the parameter text is
            // parsed below.
            using (XmlWriter queryWriter = XmlWriter.Create(queries))
            using (XmlWriter parameterWriter = XmlWriter.Create(parameters))
            {
                queryWriter.WriteStartElement("Queries");
                parameterWriter.WriteStartElement("Parameters");
                query.WriteToXML(queryWriter, parameterWriter);
                queryWriter.WriteEndElement();
                parameterWriter.WriteEndElement();
            }
            // ParameterTypes maps names to numbers; the reverse map turns each ParameterType
            // attribute back into a name such as Text or PrimaryKey.
            Dictionary<int, string> typeNames = Parameter.ParameterTypes.ToDictionary(p => p.Value, p => p.Key);
            XmlDocument document = new XmlDocument();
            document.LoadXml(parameters.ToString());
            // Missing attributes give empty segments, e.g. "UserID/User/UserID/1//" has no table
            // ID and no related query.
            List<string> rendered = document.GetElementsByTagName("Parameter").Cast<XmlElement>()
                .Select(e => string.Join("/", e.GetAttribute("ParameterName"), e.GetAttribute("VisibleName"),
                    typeNames[int.Parse(e.GetAttribute("ParameterType"))], e.GetAttribute("Order"),
                    e.GetAttribute("TableID"), e.GetAttribute("RelatedQueryName"))).ToList();
            return (query, rendered);
        }

        [Fact]
        public void FillsTheQueryTablesFromTheScriptsFolderAndTheFunctions()
        {
            CreateFunction("Query Job Sales", "\"Year\" int", "RETURN QUERY SELECT \"Year\";");
            CreateFunction("Statistics Job Yearly", "\"StartDate\" timestamp, \"EndDate\" timestamp, \"Facility\" int",
                "RETURN QUERY SELECT \"Facility\" WHERE \"StartDate\" < \"EndDate\";");
            // The statistics function gets a mask with a dates-range filter and a Facility filter
            // on table 5.
            CreateMask("Statistics Job Yearly", new object[] { "DatesRange", 1, null, null, 1 }, new object[] { "Facility", 2, null, 5, 1 });
            CreateFunction("Consistency Check Job Date", "\"UserID\" int, \"RowID\" int", "RETURN QUERY SELECT \"RowID\";");
            Database.Execute("INSERT INTO \"consistency check\" (\"query name\") VALUES ('Consistency Check Job Date(User, PK)')");
            // Script names are "Create FN " plus the function name, each in the subfolder for its
            // kind.
            string folder = ScriptsFolder("Create Queries/Create FN Query Job Sales.sql",
                "Create Statistics/Create FN Statistics Job Yearly.sql", "Create Scripts/Create FN Consistency Check Job Date.sql");
            string queriesFile = Path.Combine(folder, "queries.xml");

            // Main takes the folder and the output file and returns 0 on success.
            Assert.Equal(0, Program.Main(new[] { folder, queriesFile }));

            Assert.Equal(new[] { "Consistency Check Job Date : Consistency Check", "Query Job Sales : Query",
                "Statistics Job Yearly : Statistics" }, ListedQueries(queriesFile));
            // The stored text is the body's SELECT statement, trimmed of spaces and line breaks,
            // for a Statistics query marked compiled.
            Assert.Equal("Statistics|SELECT \"Facility\" WHERE \"StartDate\" < \"EndDate\";|1", Database.Scalar(
                "SELECT t.\"query type name\" || '|' || trim(q.\"query text\", E' \\r\\n') || '|' || q.compiled FROM \"query\" q " +
                "JOIN \"query type\" t ON t.\"pk query type id\" = q.\"fk query type id\" WHERE q.\"query name\" = 'Statistics Job Yearly'"));
            // The dates-range filter makes StartDate and EndDate range parameters, and the
            // Facility filter with a table makes Facility a table lookup, in parameter order.
            Assert.Equal("StartDate DatesRangeStartDate, EndDate DatesRangeEndDate, Facility LookupFromTable", Database.Scalar(
                "SELECT string_agg(p.\"query parameter name\" || ' ' || t.\"query parameter type name\", ', ' ORDER BY p.\"order\") " +
                "FROM \"query parameter\" p JOIN \"query\" q ON q.\"pk query id\" = p.\"fk query id\" " +
                "JOIN \"query parameter type\" t ON t.\"pk query parameter type id\" = p.\"fk query parameter type id\" " +
                "WHERE q.\"query name\" = 'Statistics Job Yearly'"));
            Assert.Equal(2, Database.Scalar("SELECT count(*) FROM \"query parameter\" p JOIN \"query\" q ON q.\"pk query id\" = p.\"fk query id\" " +
                "WHERE q.\"query name\" = 'Consistency Check Job Date'"));

            // A second run replaces the rows of the same queries instead of adding to them.
            Assert.Equal(0, Program.Main(new[] { folder, queriesFile }));
            // Still three parameters after the second run, not six.
            Assert.Equal(3, Database.Scalar("SELECT count(*) FROM \"query parameter\" p JOIN \"query\" q ON q.\"pk query id\" = p.\"fk query id\" " +
                "WHERE q.\"query name\" = 'Statistics Job Yearly'"));
        }

        [Fact]
        public void QueryNamesKeepsOneNamePerScriptAndTypesItByItsPrefix()
        {
            // Two scripts name Query Alpha, and a Drop script, a ufn_ name and a table script are
            // mixed in with one script per other prefix.
            string folder = ScriptsFolder("Create Queries/Create FN Query Alpha.sql", "Create Statistics/Create FN Query Alpha.sql",
                "Create Scripts/Drop FN Query Beta.sql", "Create Scripts/Create FN ufn_Gamma.sql", "Create Scripts/Create Table Eta.sql",
                "Create Scripts/Create FN UnAllocation - Delta.sql", "Create Scripts/Create FN Misc  Epsilon.sql",
                "Create Preselection Filters/Create FN Preselection Filter Zeta.sql", "Create Scripts/Create FN Entry Filter Theta.sql",
                "Create Scripts/Create FN Preselection List Iota.sql", "Create Scripts/Create FN Consistency Check Kappa.sql");
            string queriesFile = Path.Combine(folder, "queries.xml");

            QueryNames.CreatXml(connectionString, folder, queriesFile);

            // Query Alpha appears once as Query; the Drop, ufn_ and table scripts are absent; the
            // double space in Misc  Epsilon collapses and it is typed Other; UnAllocation is typed
            // Entry Filter; the rest are typed by their prefix.
            Assert.Equal(new[] { "Consistency Check Kappa : Consistency Check", "Entry Filter Theta : Entry Filter", "Misc Epsilon : Other",
                "Preselection Filter Zeta : Preselection Filter", "Preselection List Iota : Preselection List", "Query Alpha : Query",
                "UnAllocation - Delta : Entry Filter" }, ListedQueries(queriesFile));
        }

        [Fact]
        public void QueryTextIsTheSelectAfterBeginUpToReturnWithCommentsRemoved()
        {
            // The comments hold the words select, return and begin, which must not be taken as the
            // bounds of the statement.
            CreateFunction("Query Commented", "\"Code\" text",
                "-- select nothing, return early\n/* begin select return */\nRETURN QUERY SELECT length(\"Code\"); -- the length");

            // Only the SELECT with its semicolon is left, without the trailing comment.
            Assert.Equal("SELECT length(\"Code\");", Load("Query", "Query Commented").query.Text.Trim());
        }

        [Fact]
        public void ConsistencyCheckNamesItsParametersFromTheSignatureElseFromTheFunction()
        {
            CreateFunction("Consistency Check Signed", "\"UserID\" int, \"RowID\" int, \"Amount\" float8", "RETURN QUERY SELECT \"RowID\";");
            Database.Execute("INSERT INTO \"consistency check\" (\"query name\") VALUES ('Consistency Check Signed(User, PK, Amount)')");
            CreateFunction("Consistency Check Plain", "\"Note\" text, \"Day\" timestamp", "RETURN QUERY SELECT 1;");

            // Signature names become visible names and pick the types UserID and PrimaryKey, and
            // float8 maps to Rational; the plain function has no check row, so its own names are
            // kept, with text as Text and timestamp as Date.
            Assert.Equal(new[] { "UserID/User/UserID/1//", "RowID/PK/PrimaryKey/2//", "Amount/Amount/Rational/3//" },
                Load("Consistency Check", "Consistency Check Signed").parameters);
            Assert.Equal(new[] { "Note/Note/Text/1//", "Day/Day/Date/2//" },
                Load("Consistency Check", "Consistency Check Plain").parameters);
        }

        [Fact]
        public void PreselectionListSplitsTheDatesRangeAndPreselectsAHiddenFacility()
        {
            // Five parameters against four filters: the dates range covers From and To, Facility
            // is hidden with table 7, Department uses the Departments query and Unit has neither.
            CreateFunction("Preselection List Period", "\"From\" timestamp, \"To\" timestamp, \"Facility\" int, \"Department\" int, \"Unit\" int",
                "RETURN QUERY SELECT \"Facility\";");
            CreateMask("Preselection List Period", new object[] { "DatesRange", 1, null, null, 1 }, new object[] { "Facility", 2, null, 7, 0 },
                new object[] { "Department", 3, "Departments", null, 1 }, new object[] { "Unit", 4, null, null, 1 });
            CreateFunction("Preselection List Bare", "\"Code\" text", "RETURN QUERY SELECT 1;");

            var period = Load("Preselection List", "Preselection List Period");
            var bare = Load("Preselection List", "Preselection List Bare");

            // From and To are renamed StartDate and EndDate; the hidden Facility becomes
            // PreselectedFacility carrying table 7; Department becomes LookupFromQuery with
            // Departments; Unit stays Integer; orders follow the function's parameters, 1 to 5.
            Assert.Equal(new[] { "From/StartDate/DatesRangeStartDate/1//", "To/EndDate/DatesRangeEndDate/2//",
                "Facility/Facility/PreselectedFacility/3/7/", "Department/Department/LookupFromQuery/4//Departments",
                "Unit/Unit/Integer/5//" }, period.parameters);
            // Without mask filters the query is typed Other and lists the function's own parameters.
            Assert.Equal("Other", Database.Scalar("SELECT \"query type name\" FROM \"query type\" WHERE \"pk query type id\" = " + bare.query.Type));
            Assert.Equal(new[] { "Code/Code/Text/1//" }, bare.parameters);
        }

        [Fact]
        public void RanProcedureTextIsWhatFollowsTheFirstStandaloneAs()
        {
            CreateFunction("RAN Generate", "\"Base\" int", "RETURN QUERY SELECT \"Base\";");

            string text = Load("RAN Autogeneration", "RAN Generate").query.Text;

            // Once leading whitespace is trimmed, the text must start at BEGIN and hold no RETURNS
            // clause.
            Assert.StartsWith("BEGIN", text.TrimStart());
            Assert.DoesNotContain("RETURNS", text);
            // A tab after AS also stands it alone.
            CreateFunction("RAN Tabbed", "\"Base\" int", "RETURN QUERY SELECT \"Base\";");
            // The function comment supplies a procedure text in which only SELECT @Base follows
            // its AS.
            Database.Execute("COMMENT ON FUNCTION dbo.\"RAN Tabbed\"(int) IS 'CREATE PROCEDURE [RAN Tabbed] @Base int AS\tSELECT @Base'");
            // Running Load on a task with a 30-second wait makes a search that never ends fail the
            // test instead of blocking the run.
            System.Threading.Tasks.Task<string> tabbed = System.Threading.Tasks.Task.Run(() => Load("RAN Autogeneration", "RAN Tabbed").query.Text);
            Assert.True(tabbed.Wait(30000), "the search for AS does not end");
            Assert.Equal("SELECT @Base", tabbed.Result.Trim());
        }
    }
}
