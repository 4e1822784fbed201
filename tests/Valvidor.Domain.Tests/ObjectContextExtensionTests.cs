/*
 * Tests the ObjectContext extensions over an Entity Framework context whose model is built for
 * SqlClient. Its statements are therefore T-SQL, which SqlServerStandIn translates for the SQLite
 * database holding Orders. Open seeds three orders (Ann 2, Bob 5, Ann 7, IDs 1 to 3), and each
 * test checks results through the extensions and through raw SQLite reads. The tests cover
 * filtered queries, inserts, updates and deletes, and table-valued functions and stored procedures
 * created through the connection. They also cover command helpers that run only when told to and
 * attaching a detached entity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Stubs;
using Valvidor.Helper.Extension;
using Xunit;

namespace Valvidor.Domain.Tests
{
    /// <summary>
    /// OrderRow mirrors Order's columns, so results can be read into a type that is not in the
    /// model.
    /// </summary>
    public class OrderRow
    {
        public int ID { get; set; }
        public string Customer { get; set; }
        public int Quantity { get; set; }
    }

    // Result types named after the table-valued function and the stored procedure they read.
    public class OrdersOver : OrderRow { }

    public class OrdersOf : OrderRow { }

    public class ObjectContextExtensionTests
    {
        private static ObjectContext Open(out SQLiteConnection sqlite)
        {
            sqlite = Shop.Open();
            // These rows become IDs 1, 2 and 3, which the checks below rely on.
            Shop.Scalar(sqlite, "INSERT INTO Orders (Customer, Quantity) VALUES ('Ann', 2), ('Bob', 5), ('Ann', 7)");
            var builder = new DbModelBuilder();
            builder.Entity<Order>();
            // The context's store connection is SqlServerStandIn over the same SQLite connection,
            // so raw reads through sqlite see every change made here.
            return builder.Build(new DbProviderInfo("System.Data.SqlClient", "2008")).Compile().CreateObjectContext<ObjectContext>(new SqlServerStandIn(sqlite));
        }

        [Fact]
        public async Task QueryFiltersByEveryMember()
        {
            using (var context = Open(out var sqlite))
            {
                // Both members must match, and only row 3 is Ann with 7.
                Assert.Equal(new[] { 3 }, context.Query<Order>(new { Customer = "Ann", Quantity = 7 }).Select(x => x.ID));
                Assert.Equal(3, context.Query<Order>().Count());
                // A dictionary works as a filter just as an anonymous object does; ID 2 is Bob.
                Assert.Equal(new[] { "Bob" }, (await context.QueryAsync<Order>(new Dictionary<string, object> { { "ID", 2 } })).Select(x => x.Customer));
                Assert.Equal(3, context.ExecuteScalar("SELECT COUNT(*) FROM Orders"));
            }
        }

        [Fact]
        public async Task InsertUpdateAndDeleteWriteTheTable()
        {
            using (var context = Open(out var sqlite))
            {
                // The IDs are given explicitly, and each insert reports one row.
                Assert.Equal(1, context.SqlInsert<Order>(new { ID = 12, Customer = "Cy", Quantity = 1 }));
                Assert.Equal(1, await context.SqlInsertAsync<Order>(new { ID = 13, Customer = "Di", Quantity = 1 }));
                // Both Ann rows are set to 9, so 2 is returned and their sum later is 18.
                Assert.Equal(2, context.SqlUpdate<Order>(new { Quantity = 9 }, new { Customer = "Ann" }));
                // A null member in the values object writes NULL, here to Di's row 13.
                Assert.Equal(1, await context.SqlUpdateAsync<Order>(new { Customer = (string)null }, new { ID = 13 }));
                Assert.Equal(18L, Shop.Scalar(sqlite, "SELECT SUM(Quantity) FROM Orders WHERE Customer = 'Ann'"));
                Assert.Equal(1L, Shop.Scalar(sqlite, "SELECT COUNT(*) FROM Orders WHERE Customer IS NULL"));

                // Keys are passed as strings; deleting 1 and 12, then 3, leaves IDs 2 and 13.
                Assert.Equal(2, context.SqlDeleteMany<Order>(new[] { "1", "12" }));
                Assert.Equal(1, await context.SqlDeleteManyAsync<Order>(new[] { "3" }));
                Assert.Equal("2,13", Shop.Scalar(sqlite, "SELECT GROUP_CONCAT(ID) FROM (SELECT ID FROM Orders ORDER BY ID)"));
                Assert.Equal(1, context.SqlDelete<Order>(new { Customer = "Bob" }));
                // With no filter every remaining row is deleted, and only row 13 is left, so 1 is
                // returned.
                Assert.Equal(1, await context.SqlDeleteAsync<Order>());
                Assert.Equal(0L, Shop.Scalar(sqlite, "SELECT COUNT(*) FROM Orders"));
            }
        }

        [Fact]
        public async Task FunctionsAndProceduresRunWithTheCallsParameters()
        {
            using (var context = Open(out var sqlite))
            {
                var connection = context.GetStoredConnection();
                // CreateCommand with its defaults runs the statement; SqlServerStandIn keeps each
                // routine body by name instead of sending the CREATE to SQLite.
                connection.CreateCommand(CommandType.Text, "CREATE FUNCTION OrdersOver(@Quantity INT) RETURNS TABLE AS RETURN SELECT * FROM Orders WHERE Quantity > @Quantity");
                connection.CreateCommand(CommandType.Text, "CREATE PROCEDURE OrdersOf @Customer NVARCHAR(50) AS SELECT * FROM Orders WHERE Customer = @Customer ORDER BY ID");
                connection.CreateCommand(CommandType.Text, "CREATE PROCEDURE Rename @Old NVARCHAR(50), @New NVARCHAR(50) AS UPDATE Orders SET Customer = @New WHERE Customer = @Old");

                // The function name comes from the type; quantities over 3 are 5 and 7.
                Assert.Equal(new[] { 5, 7 }, context.UdfQuery<OrdersOver>(new { Quantity = 3 }).Select(x => x.Quantity).OrderBy(x => x));
                Assert.Equal(new[] { 7 }, (await context.UdfQueryAsync<OrdersOver>(new { Quantity = 6 })).Select(x => x.Quantity));
                // Here the function is named explicitly and rows are read as Order; only Ann's 7
                // is over 6.
                Assert.Equal(new[] { "Ann" }, context.UdfQuery<Order>("OrdersOver", new { Quantity = 6 }).Select(x => x.Customer));
                Assert.Equal(3, (await context.UdfQueryAsync<Order>("OrdersOver", new { Quantity = 0 })).Count());
                // The first type argument is the row type and the second names the function; IDs 2
                // and 3 are over 4.
                Assert.Equal(new[] { 2, 3 }, context.UdfQuery<OrderRow, OrdersOver>(new { Quantity = 4 }).Select(x => x.ID).OrderBy(x => x));
                Assert.Single(await context.UdfQueryAsync<OrderRow, OrdersOver>(new { Quantity = 6 }));

                // The procedure body orders by ID, so Ann's rows come back as 1 then 3.
                Assert.Equal(new[] { 1, 3 }, context.UspQuery<OrdersOf>(new { Customer = "Ann" }).Select(x => x.ID));
                Assert.Equal(new[] { 2 }, (await context.UspQueryAsync<OrdersOf>(new { Customer = "Bob" })).Select(x => x.ID));
                Assert.Equal(new[] { 2, 7 }, context.UspQuery<OrderRow, OrdersOf>(new { Customer = "Ann" }).Select(x => x.Quantity));
                Assert.Empty(await context.UspQueryAsync<OrderRow, OrdersOf>(new { Customer = "Zed" }));

                // The bool form returns true here, where two Ann rows are renamed, and false
                // below, where no Zed row matches.
                Assert.True(context.UspQuery("Rename", new { Old = "Ann", New = "Anna" }));
                // The parameter names lack @, which Translate adds when it binds them to the
                // SQLite command.
                Assert.False(context.UspQuery("Rename", new[] { new SqlParameter("Old", "Zed"), new SqlParameter("New", "Zoe") }));
                // The async form returns the affected count: one Bob row becomes Rob.
                Assert.Equal(1, await context.UspQueryAsync("Rename", new[] { new SqlParameter("Old", "Bob"), new SqlParameter("New", "Rob") }));
                Assert.Equal("Anna,Rob,Anna", Shop.Scalar(sqlite, "SELECT GROUP_CONCAT(Customer) FROM (SELECT Customer FROM Orders ORDER BY ID)"));
            }
        }

        [Fact]
        public void CommandHelpersRunOnlyWhenForced()
        {
            using (var context = Open(out var sqlite))
            {
                var connection = context.GetStoredConnection();
                Assert.IsType<SqlServerStandIn>(connection);
                // With false the command is only created, so row 1 survives and the count stays 3.
                var command = connection.CreateCommand(CommandType.Text, "DELETE FROM Orders WHERE ID = 1", null, false);
                Assert.Equal(3, context.ExecuteScalar("SELECT COUNT(*) FROM Orders"));
                // ExecuteCommand with false does not run the statement either, so row 2 also
                // stays.
                command.ExecuteCommand(CommandType.Text, "DELETE FROM Orders WHERE ID = 2", null, false);
                Assert.Equal(3, context.ExecuteScalar("SELECT COUNT(*) FROM Orders"));
                using (var transaction = connection.BeginTransaction())
                {
                    // With a transaction and the default flag the delete runs, and after Commit
                    // two rows remain.
                    command.ExecuteCommand(CommandType.Text, "DELETE FROM Orders WHERE ID = 3", transaction);
                    transaction.Commit();
                }
                Assert.Equal(2L, Shop.Scalar(sqlite, "SELECT COUNT(*) FROM Orders"));
            }
        }

        [Fact]
        public void AttachIfDetachAttachesADetachedEntityUnchanged()
        {
            using (var context = Open(out var sqlite))
            {
                var order = new Order { ID = 1 };
                context.CreateObjectSet<Order>().Attach(order);
                context.Detach(order);
                // After Attach and Detach the order is detached, so AttachIfDetach attaches it
                // again as Unchanged.
                context.AttachIfDetach(order);
                Assert.Equal(EntityState.Unchanged, context.ObjectStateManager.GetObjectStateEntry(order).State);
                // A second call on an already attached entity does not throw.
                context.AttachIfDetach(order);
                Assert.Throws<ArgumentNullException>(() => context.AttachIfDetach<Order>(null));
            }
        }
    }
}
