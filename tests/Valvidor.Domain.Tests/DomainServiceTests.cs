/*
 * Exercises the Entity Framework domain services built on Shop.Open and Shop.UnitOfWork: a
 * single-entity OrderService and a ShopService holding several repositories, each sharing one unit
 * of work over one connection. The tests check the counts returned by the write methods, reads by
 * key and by query, zero results for null or missing entities, and that ShopService refuses entity
 * types that are unregistered or registered twice.
 */
using System;
using System.Linq;
using Valvidor.Domain.Repository;
using Xunit;

namespace Valvidor.Domain.Tests
{
    public class DomainServiceTests
    {
        [Fact]
        public void SingleEntityServiceWritesAndReads()
        {
            using (var connection = Shop.Open())
            using (var unitOfWork = Shop.UnitOfWork(connection))
            {
                Shop.Scalar(connection, "INSERT INTO Orders (Customer, Quantity) VALUES ('Ann', 2)");
                var service = new OrderService(new OrderRepository(unitOfWork), unitOfWork);
                // Only Quantity is marked as changed for row 1, so the next save writes Quantity 3
                // but keeps Customer "Ann".
                service.Attach(new Order { ID = 1, Customer = "Changed", Quantity = 3 }, "Quantity");
                // Add saves the pending attached change as well, so it reports 2: Bob's new row
                // plus the update to row 1.
                Assert.Equal(2, service.Add(new Order { Customer = "Bob", Quantity = 5 }));
                // Cy and Di become IDs 3 and 4, which the RemoveMany call below relies on.
                Assert.Equal(2, service.AddMany(new[] { new Order { Customer = "Cy", Quantity = 1 }, new Order { Customer = "Di", Quantity = 4 } }));
                Assert.Equal("Bob", service.GetByID(2).Customer);
                Assert.Equal(4, service.GetAll().Count());
                // Quantities are now Ann 3, Bob 5, Cy 1, Di 4, so only Ann and Cy are under 4.
                Assert.Equal(new[] { "Ann", "Cy" }, service.Fetch().Where(x => x.Quantity < 4).Select(x => x.Customer));

                // The (object) cast makes the key overload the one called.
                Assert.Equal(1, service.Remove((object)1));
                Assert.Equal(1, service.Remove(service.GetByID(2)));
                Assert.Equal(2, service.RemoveMany(new object[] { 3, 4 }));
                Assert.Equal(0L, Shop.Scalar(connection, "SELECT COUNT(*) FROM Orders"));
            }
        }

        [Fact]
        public void NullOrMissingEntitiesGiveZeroAndSaveNothing()
        {
            using (var connection = Shop.Open())
            using (var unitOfWork = Shop.UnitOfWork(connection))
            {
                var repository = new OrderRepository(unitOfWork);
                var service = new OrderService(repository, unitOfWork);
                // This row is added straight to the repository and never saved: Add(null) and
                // removing the missing key 42 both return 0 without saving it, so COUNT stays 0.
                repository.Add(new Order { Customer = "Pending", Quantity = 1 });
                Assert.Equal(0, service.Add(null));
                Assert.Equal(0, service.Remove((object)42));
                Assert.Equal(0L, Shop.Scalar(connection, "SELECT COUNT(*) FROM Orders"));
            }
        }

        [Fact]
        public void MultiRepositoryServiceServesEachRegisteredType()
        {
            using (var connection = Shop.Open())
            using (var unitOfWork = Shop.UnitOfWork(connection))
            {
                // Zed takes ID 1, so the Order added through the service becomes ID 2; both keys
                // are removed by RemoveMany at the end.
                Shop.Scalar(connection, "INSERT INTO Orders (Customer, Quantity) VALUES ('Zed', 1)");
                var orders = new OrderRepository(unitOfWork);
                var products = new ProductRepository(unitOfWork);
                var service = new ShopService(new IRepositoryBase[] { orders, products }, unitOfWork);
                // The service returns the very instance registered for each entity type.
                Assert.Same(orders, service.GetRepository<Order>());
                Assert.Same(products, service.GetReadonlyRepository<Product>());

                Assert.Equal(1, service.Add(new Order { Customer = "Ann", Quantity = 2 }));
                // Pen and Ink get IDs 1 and 2, so GetByID<Product>(2) is Ink.
                Assert.Equal(2, service.AddMany(new[] { new Product { Name = "Pen" }, new Product { Name = "Ink" } }));
                Assert.Equal("Ink", service.GetByID<Product>(2).Name);
                Assert.Equal(2, service.GetAll<Product>().Count());
                Assert.Equal("Ann", service.Fetch<Order>().Single(x => x.Quantity == 2).Customer);

                service.Attach(new Order { ID = 1, Customer = "Changed", Quantity = 6 }, "Quantity");
                // SaveChanges reports the single Quantity update on Zed's row, which is then read
                // back as 6.
                Assert.Equal(1, service.SaveChanges());
                Assert.Equal(6L, Shop.Scalar(connection, "SELECT Quantity FROM Orders WHERE ID = 1"));
                Assert.Equal(0, service.Remove<Order>((object)42));
                Assert.Equal(1, service.Remove<Product>((object)1));
                Assert.Equal(1, service.Remove(service.GetByID<Product>(2)));
                Assert.Equal(2, service.RemoveMany<Order>(new object[] { 1, 2 }));
                Assert.Equal(0L, Shop.Scalar(connection, "SELECT (SELECT COUNT(*) FROM Orders) + (SELECT COUNT(*) FROM Products)"));
            }
        }

        [Fact]
        public void MultiRepositoryServiceRefusesUnregisteredAndDuplicateTypes()
        {
            using (var connection = Shop.Open())
            using (var unitOfWork = Shop.UnitOfWork(connection))
            {
                var service = new ShopService(new IRepositoryBase[] { new OrderRepository(unitOfWork) }, unitOfWork);
                // xUnit's Throws matches the exact type, so asking for an unregistered type must
                // throw a plain Exception.
                Assert.Throws<Exception>(() => service.GetAll<Product>());
                // Two repositories for the same entity type make the constructor throw
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => new ShopService(new IRepositoryBase[] { new OrderRepository(unitOfWork), new OrderRepository(unitOfWork) }, unitOfWork));
            }
        }
    }
}
