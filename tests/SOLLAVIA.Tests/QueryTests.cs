/*
 * Tests custom queries in TableManagement: adding, saving and removing them, how parameters are
 * read from the query text and ordered, and compiling a query into a database function or
 * procedure. AddQuery is the shared setup, also called from MaskDefinitionTests: it adds the
 * query, reloads it by name to get its parameters, types each as Integer and returns a copy read
 * by ID. Rows runs a statement through a SqlDataAdapter on DataAccessUtilities.ConnectionString,
 * so the compiled objects are called straight from SQL rather than through TableManagement.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SOLLAVIA.Common.TableManagement;
using SOLLAVIA.Common.UserManagement;
using SOLLAVIA.DataAccessLayer;
using Xunit;

namespace SOLLAVIA.Tests
{
    public class QueryTests
    {

        public static DataTable Rows(string sql)
        {
            DataSet data = new DataSet();
            new SqlDataAdapter(sql, DataAccessUtilities.ConnectionString).Fill(data);
            // Only the first result set of the statement is returned.
            return data.Tables[0];
        }

        /// <summary>Adds a query and gives each of its parameters the type Integer, as the query page does.</summary>
        public static Query AddQuery(string name, Query.QueryType type, string text)
        {
            string message = "";
            Query query = new Query { Name = name, Type = type };
            query.QueryText = text;
            Assert.True(TableManagement.AddQuery(query, ref message), message);
            // Reloaded by name so that the parameters found in its text are present.
            query = TableManagement.GetQueryByQueryName(name);
            foreach (QueryParameter parameter in query.QueryParameters.Values)
            {
                parameter.Type = QueryParameter.QueryParameterType.Integer;
                // Each type change is saved one by one; the reload by ID below reads only what was
                // stored.
                Assert.True(TableManagement.SaveQueryParameter(parameter, ref message), message);
            }
            return TableManagement.GetQueryByQueryID(query.ID);
        }

        [Fact]
        public void QueriesAreAddedSavedAndRemoved()
        {
            string message = "", name = Database.Unique("Users By Status ");
            Query query = AddQuery(name, Query.QueryType.Query, "SELECT [User Name] FROM [User] WHERE [FK User Status ID] = @StatusID");
            Assert.Equal(QueryParameter.QueryParameterType.Integer, query.QueryParameters["StatusID"].Type);
            // The query is listed under its own type only.
            Assert.Contains(name, TableManagement.GetQueriesByQueryType(Query.QueryType.Query).Keys);
            Assert.DoesNotContain(name, TableManagement.GetQueriesByQueryType(Query.QueryType.Statistics).Keys);

            // A local variable is no parameter, whatever the case of its declare.
            query.QueryText = "declare @Limit int\nSELECT [User Name] FROM [User] WHERE [FK User Status ID] = @Status OR [PK User ID] = @Status_ID";
            Assert.True(TableManagement.SaveQuery(query, ref message), message);
            // After the save the parameters are @Status and @Status_ID, kept as two names, and the
            // old @StatusID is gone.
            Assert.Equal(new[] { "Status", "Status_ID" }, TableManagement.GetQueryByQueryID(query.ID).QueryParameters.Keys);

            // A dynamic mask row naming the query makes it assigned, reported as "Dynamic mask"
            // plus the mask name.
            Database.Execute("INSERT INTO [Dynamic Mask] ([Dynamic Mask Name], [Query Name]) VALUES ('Users list', '" + name + "')");
            Assert.Equal(new[] { "Dynamic mask Users list" }, TableManagement.GetQueryAssignedObjectsNames(query));
            Assert.True(TableManagement.RemoveQuery(query, ref message), message);
            // The assigned query is still removed, and a lookup by its name then yields a query
            // with ID 0.
            Assert.Equal(0, TableManagement.GetQueryByQueryName(name).ID);
        }

        [Fact]
        public void ParametersAreAddedOrderedAndRemoved()
        {
            string message = "";
            Query query = AddQuery(Database.Unique("Range "), Query.QueryType.Query, "SELECT 1 WHERE @Low < @High");
            QueryParameter low = query.QueryParameters["Low"];
            // Low gets order 5 and Extra order 3, so both sort after High and Extra comes before
            // Low.
            low.Order = 5;
            Assert.True(TableManagement.SaveQueryParameterOrder(low, ref message), message);
            QueryParameter extra = new QueryParameter { Name = "Extra", Type = QueryParameter.QueryParameterType.Text, Order = 3, VisibleName = "Extra" };
            Assert.True(TableManagement.AddQueryParameter(query, extra, ref message), message);
            Assert.Equal(new[] { "High", "Extra", "Low" }, TableManagement.GetQueryParametersByQuery(query).Keys);
            Assert.True(TableManagement.RemoveQueryParameter(extra, ref message), message);
            // Removing Extra keeps the order of the other two.
            Assert.Equal(new[] { "High", "Low" }, TableManagement.GetQueryParametersByQuery(query).Keys);
        }

        [Fact]
        public void CheckQueryAcceptsAValidTextAndRefusesABrokenOne()
        {
            string message = "";
            Assert.True(TableManagement.CheckQuery(new Query { QueryText = "SELECT [User Name] FROM [User]" }, ref message));
            // A valid text sets the message to the success text.
            Assert.Equal("Custom query is valid", message);
            Assert.False(TableManagement.CheckQuery(new Query { QueryText = "SELECT FROM WHERE" }, ref message));
            Assert.Contains("syntax error", message);
            // Checking changes no data.
            string table = Database.Unique("Checked");
            Database.Execute("CREATE TABLE [" + table + "] ([X] int); INSERT INTO [" + table + "] VALUES (1)");
            // The result is ignored; only the row count afterwards matters.
            TableManagement.CheckQuery(new Query { QueryText = "DELETE FROM [" + table + "]" }, ref message);
            Assert.Equal(1, Database.Scalar("SELECT COUNT(*) FROM [" + table + "]"));
        }

        [Fact]
        public void CompiledFunctionAnswersForItsArguments()
        {
            string message = "", name = Database.Unique("Users By Status ");
            Query query = AddQuery(name, Query.QueryType.Query, "SELECT [User Name] FROM [User] WHERE [FK User Status ID] = @StatusID");
            Assert.True(TableManagement.CreateQuery(query, ref message), message);
            // Compiling sets Compiled on the stored query.
            Assert.True(TableManagement.GetQueryByQueryID(query.ID).Compiled);

            // admin is put on status 1, so the function's result for 1 includes it and the result
            // for 2 does not.
            Database.Execute("UPDATE [User] SET [FK User Status ID] = 1 WHERE [User Name] = 'admin'");
            Assert.Contains("admin", Rows("SELECT * FROM [" + name + "](1)").Rows.Cast<DataRow>().Select(r => r[0]));
            Assert.DoesNotContain("admin", Rows("SELECT * FROM [" + name + "](2)").Rows.Cast<DataRow>().Select(r => r[0]));
            // Compiling again replaces the function; a text that fails leaves it as it was.
            Assert.True(TableManagement.CreateQuery(query, ref message), message);
            query.QueryText = "SELECT [No Such Column] FROM [User] WHERE [FK User Status ID] = @StatusID";
            Assert.False(TableManagement.CreateQuery(query, ref message));
            // After the failed compile the function still answers for status 1.
            Assert.Contains("admin", Rows("SELECT * FROM [" + name + "](1)").Rows.Cast<DataRow>().Select(r => r[0]));
        }

        [Fact]
        public void CompiledFunctionKeepsLogicalAndDecimalValues()
        {
            string message = "", sites = Database.Unique("Site ");
            // A table with a Logical and a Numeric Integer column, added through
            // TableManagementTests.
            TableManagementTests.AddTable(sites, false, TableManagementTests.NewField("Open", "Logical", "", null, 1),
                TableManagementTests.NewField("Capacity", "Numeric", "Integer", null, 2));
            Database.Execute("INSERT INTO [" + sites + "] ([Open], [Capacity]) VALUES (true, 25)");
            // "Update" in a name is no statement.
            Query query = AddQuery(Database.Unique("Sites "), Query.QueryType.Query, "SELECT [Open], [Capacity] * 1.5 AS [Last Update] FROM [" + sites + "]");
            Assert.True(TableManagement.CreateQuery(query, ref message), message);
            // 25 times 1.5 gives 37.5, which must come back as a decimal, and Open as a bool.
            Assert.Equal(new object[] { true, 37.5m }, Rows("SELECT * FROM [" + query.Name + "]()").Rows[0].ItemArray);
        }

        [Fact]
        public void DataChangesAreRefusedInACustomQuery()
        {
            string message = "";
            int users = (int)Database.Scalar("SELECT COUNT(*) FROM [User]");
            Query query = AddQuery(Database.Unique("Delete "), Query.QueryType.Query, "DELETE FROM [User]");
            Assert.False(TableManagement.CreateQuery(query, ref message));
            Assert.Equal("You can not use INSERT, DELETE, UPDETE statements in custom query.", message);
            // The unchanged user count shows the DELETE never ran, and the query stays uncompiled.
            Assert.Equal(users, Database.Scalar("SELECT COUNT(*) FROM [User]"));
            Assert.False(TableManagement.GetQueryByQueryID(query.ID).Compiled);
        }

        [Fact]
        public void RanAutogenerationQueryCompilesIntoAProcedure()
        {
            string message = "", name = Database.Unique("Ran ");
            // A RanAutogeneration query compiles into a procedure taking @Low and @High, not a
            // table function.
            Query query = AddQuery(name, Query.QueryType.RanAutogeneration,
                "SELECT [PK User ID], [User Name] FROM [User] WHERE [PK User ID] > @Low AND [PK User ID] <= @High");
            Assert.True(TableManagement.CreateQuery(query, ref message), message);
            // The users it counts are its own; the tests run one at a time, so their keys follow each other.
            UserData first = ValidationTests.NewUser(UserManagement.FunctionalRoles["Regulator"]);
            UserData second = ValidationTests.NewUser(UserManagement.FunctionalRoles["Regulator"]);
            // The lower bound is one below the first new key: with keys 41 and 42, EXEC with 40,41
            // returns 41 and with 40,42 returns both.
            string low = (first.ID - 1) + ",";
            Assert.Equal(new[] { first.ID }, Rows("EXEC [" + name + "] " + low + first.ID).Rows.Cast<DataRow>().Select(r => (int)r[0]));
            // The procedure's row order is not relied on; keys are sorted before comparing.
            Assert.Equal(new[] { first.ID, second.ID }, Rows("EXEC [" + name + "] " + low + second.ID).Rows.Cast<DataRow>().Select(r => (int)r[0]).OrderBy(k => k));
            // The sysobjects type P marks a stored procedure.
            Assert.Equal("P", Database.Scalar("SELECT [type] FROM sysobjects WHERE name = '" + name + "'"));
            // A text that fails leaves the procedure as it was.
            query.QueryText = "SELECT [No Such Column] FROM [User] WHERE [PK User ID] > @Low AND [PK User ID] <= @High";
            Assert.False(TableManagement.CreateQuery(query, ref message));
            Assert.Equal(new[] { first.ID }, Rows("EXEC [" + name + "] " + low + first.ID).Rows.Cast<DataRow>().Select(r => (int)r[0]));
        }
    }
}
