/*
 * Tests the Guid-keyed Dapper repository over SqlServerStandIn on an in-memory SQLite database.
 * Open creates a Customers table whose key the database fills with a random blob, then wraps the
 * connection. Each test writes through the repository and checks the result either through the
 * repository or by reading SQLite directly with Shop.Scalar. Together they cover the key returned
 * by Add, column lists that limit Add and Update, filtering and removal, and a Mapping override
 * that reshapes the parameters.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Stubs;
using Xunit;

namespace Valvidor.Domain.Tests
{
    [Table("Customers")]
    public class Customer : IBaseRecord<Guid>
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string City { get; set; }
    }

    public class CustomerRepository : DapperRepositoryGuid<Customer>
    {
        public CustomerRepository(IDbConnection connection, IDbTransaction transaction) : base(connection, transaction) { }
    }

    /// <summary>
    /// Sends every name in capitals, by reshaping the parameters.
    /// </summary>
    public class CapitalCustomerRepository : CustomerRepository
    {
        public CapitalCustomerRepository(IDbConnection connection) : base(connection, null) { }

        /// <summary>
        /// The object returned here is sent in place of the entity, as the test below checks: Name
        /// goes out in capitals while ID and City pass unchanged. A null Name makes
        /// ToUpperInvariant throw.
        /// </summary>
        protected override object Mapping(Customer item)
        {
            return new { item.ID, Name = item.Name.ToUpperInvariant(), item.City };
        }
    }

    public class DapperRepositoryTests
    {
        private static SqlServerStandIn Open(out SQLiteConnection sqlite)
        {
            sqlite = new SQLiteConnection("Data Source=:memory:");
            sqlite.Open();
            // ID defaults to randomblob(16), so an insert that leaves ID out still gets a key.
            Shop.Scalar(sqlite, "CREATE TABLE Customers (ID UNIQUEIDENTIFIER PRIMARY KEY DEFAULT (randomblob(16)), Name TEXT, City TEXT)");
            return new SqlServerStandIn(sqlite);
        }

        [Fact]
        public void AddStoresTheRowAndReturnsTheKeyTheDatabaseMade()
        {
            using (var connection = Open(out var sqlite))
            using (var transaction = connection.BeginTransaction())
            {
                // The transaction comes from SqlServerStandIn.BeginDbTransaction and is a
                // SQLiteTransaction, which Translate casts and attaches to each command.
                IDapperRepositoryGuid<Customer> customers = new CustomerRepository(connection, transaction);
                var ann = customers.Add(new Customer { Name = "Ann", City = "Oslo" });
                // A non-empty ID shows that Add copies the key made by the database onto the
                // returned entity.
                Assert.NotEqual(Guid.Empty, ann.ID);
                Assert.Equal("Oslo", customers.FindByID(ann.ID).City);
                transaction.Commit();
                // After Commit the row is read straight from SQLite; COUNT comes back as a long,
                // hence 1L.
                Assert.Equal(1L, Shop.Scalar(sqlite, "SELECT COUNT(*) FROM Customers WHERE Name = 'Ann'"));
            }
        }

        [Fact]
        public void ColumnsLimitWhatAddAndUpdateWrite()
        {
            using (var connection = Open(out var sqlite))
            {
                var customers = new CustomerRepository(connection, null);
                // Only Name is inserted, so City stays NULL even though the entity holds "Oslo".
                var ann = customers.Add(new Customer { Name = "Ann", City = "Oslo" }, new[] { "Name" });
                Assert.NotEqual(Guid.Empty, ann.ID);
                Assert.Null(customers.FindByID(ann.ID).City);

                ann.Name = "Anne";
                ann.City = "Bergen";
                // Only City is written: the row keeps Name "Ann" although the entity now says
                // "Anne", and Update returns the one affected row.
                Assert.Equal(1, customers.Update(ann, new[] { "City" }));
                var stored = customers.FindByID(ann.ID);
                Assert.Equal(new[] { "Ann", "Bergen" }, new[] { stored.Name, stored.City });

                // With no column list the whole entity is written, so Name "Anne" now reaches the
                // row.
                Assert.Equal(1, customers.Update(ann));
                Assert.Equal("Anne", customers.FindByID(ann.ID).Name);
            }
        }

        [Fact]
        public void FindAndRemoveWorkOnTheStoredRows()
        {
            using (var connection = Open(out var sqlite))
            {
                IDapperRepository<Customer> customers = new CustomerRepository(connection, null);
                var ann = customers.Add(new Customer { Name = "Ann", City = "Oslo" });
                var bob = customers.Add(new Customer { Name = "Bob", City = "Oslo" });
                customers.Add(new Customer { Name = "Cy", City = "Rome" });

                Assert.Equal(3, customers.FindAll().Count());
                // The anonymous filter matches Ann and Bob in Oslo; the names are sorted because
                // row order is not guaranteed.
                Assert.Equal(new[] { "Ann", "Bob" }, customers.Find(new { City = "Oslo" }).Select(x => x.Name).OrderBy(x => x));
                // A SQL condition string with its parameters matches only Cy, the one customer not
                // in Oslo.
                Assert.Equal("Cy", customers.Find("City <> @City", new { City = "Oslo" }).Single().Name);
                // An unknown key gives null rather than throwing.
                Assert.Null(customers.FindByID(Guid.NewGuid()));

                Assert.Equal(1, customers.Remove(ann));
                Assert.Equal(1, customers.Remove(bob.ID));
                // Removing bob's key a second time finds no row and returns 0.
                Assert.Equal(0, customers.Remove(bob.ID));
                Assert.Equal("Cy", Shop.Scalar(sqlite, "SELECT Name FROM Customers"));
            }
        }

        [Fact]
        public void MappingOverrideReshapesTheParameters()
        {
            using (var connection = Open(out var sqlite))
            {
                var customers = new CapitalCustomerRepository(connection);
                var ann = customers.Add(new Customer { Name = "Ann", City = "Oslo" });
                Assert.Equal("ANN", customers.FindByID(ann.ID).Name);
                ann.Name = "Anne";
                customers.Update(ann);
                // Update goes through Mapping too, so the stored Name is "ANNE".
                Assert.Equal("ANNE", Shop.Scalar(sqlite, "SELECT Name FROM Customers"));
            }
        }
    }
}
