/*
 * Integration tests for the repository and unit-of-work base classes, run against the in-memory
 * database that Shop builds. Each test opens its own connection and unit of work, so every test
 * starts from empty tables. Changes go through a repository, are written with SaveChanges or
 * SaveChangesAsync, and are then checked either through the repository or by raw SQL through
 * Shop.Scalar on the same connection.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Valvidor.Domain.Tests
{
    public class RepositoryTests
    {
        [Fact]
        public async Task AddedEntitiesAreSavedAndReadBack()
        {
            using (var connection = Shop.Open())
            using (var unitOfWork = Shop.UnitOfWork(connection))
            {
                var orders = new OrderRepository(unitOfWork);
                orders.Add(new Order { Customer = "Ann", Quantity = 2 });
                orders.Add(new Order { Customer = "Bob", Quantity = 5 });
                // SaveChanges returns the number of rows written, here one per added order.
                Assert.Equal(2, unitOfWork.SaveChanges());
                // SQLite returns COUNT(*) as a 64-bit integer, hence the long literal.
                Assert.Equal(2L, Shop.Scalar(connection, "SELECT COUNT(*) FROM Orders"));

                // Single throws unless exactly one order matches, so this also checks that Find
                // filters.
                var bob = orders.Find(x => x.Customer == "Bob").Single();
                // Assert.Same requires FindByID to hand back the very instance Find returned, not
                // an equal copy.
                Assert.Same(bob, orders.FindByID(bob.ID));
                // An ID with no row yields null rather than an exception.
                Assert.Null(orders.FindByID(999));
                Assert.Equal(2, orders.FindAll().Count());
                Assert.Equal(2, orders.CountAll());
                Assert.Equal(1, orders.Count(x => x.Quantity > 3));
                // Fetch is composed with further LINQ operators here; only Ann has a quantity
                // below 3.
                Assert.Equal(new[] { "Ann" }, orders.Fetch().Where(x => x.Quantity < 3).Select(x => x.Customer));
                Assert.Equal(2, (await orders.FindAllAsync()).Count());
                Assert.Equal("Bob", (await orders.FindAsync(x => x.Quantity == 5)).Single().Customer);
                Assert.Equal(2, await orders.CountAllAsync());
                Assert.Equal(0, await orders.CountAsync(x => x.Quantity > 9));
            }
        }

        [Fact]
        public async Task AttachWithNamedPropertiesSavesOnlyThoseColumns()
        {
            using (var connection = Shop.Open())
            using (var unitOfWork = Shop.UnitOfWork(connection))
            {
                // On a fresh AUTOINCREMENT table the first inserted row gets ID 1, which the
                // attached order below reuses.
                Shop.Scalar(connection, "INSERT INTO Orders (Customer, Quantity) VALUES ('Ann', 2)");
                // Only the named Quantity property is marked for saving, so the changed Customer
                // value must not reach the database.
                new OrderRepository(unitOfWork).Attach(new Order { ID = 1, Customer = "Changed", Quantity = 7 }, "Quantity");
                Assert.Equal(1, await unitOfWork.SaveChangesAsync());
                Assert.Equal("Ann", Shop.Scalar(connection, "SELECT Customer FROM Orders WHERE ID = 1"));
                Assert.Equal(7L, Shop.Scalar(connection, "SELECT Quantity FROM Orders WHERE ID = 1"));
            }
        }

        [Fact]
        public void AttachWithoutPropertiesSavesEveryColumn()
        {
            using (var connection = Shop.Open())
            using (var unitOfWork = Shop.UnitOfWork(connection))
            {
                Shop.Scalar(connection, "INSERT INTO Orders (Customer, Quantity) VALUES ('Ann', 2)");
                // With no property names the whole entity is saved, so Customer is overwritten.
                new OrderRepository(unitOfWork).Attach(new Order { ID = 1, Customer = "Changed", Quantity = 7 });
                unitOfWork.SaveChanges();
                Assert.Equal("Changed", Shop.Scalar(connection, "SELECT Customer FROM Orders WHERE ID = 1"));
            }
        }

        [Fact]
        public void DeleteRemovesDetachedAndTrackedEntities()
        {
            using (var connection = Shop.Open())
            using (var unitOfWork = Shop.UnitOfWork(connection))
            {
                Shop.Scalar(connection, "INSERT INTO Orders (Customer, Quantity) VALUES ('Ann', 2), ('Bob', 5)");
                var orders = new OrderRepository(unitOfWork);
                // This order is built by hand and never loaded, so Delete must work from its key
                // alone.
                orders.Delete(new Order { ID = 1, Customer = "Ann", Quantity = 2 });
                orders.Delete(orders.FindByID(2));
                // Both deletes are counted, one for the detached order and one for the tracked
                // order.
                Assert.Equal(2, unitOfWork.SaveChanges());
                Assert.Equal(0L, Shop.Scalar(connection, "SELECT COUNT(*) FROM Orders"));
            }
        }
    }
}
