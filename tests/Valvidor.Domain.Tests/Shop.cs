/*
 * Test-side setup that maps two plain classes to SQLite tables and wires them to the library's
 * unit-of-work, repository and service base classes. Shop.Open creates the schema on a new
 * in-memory connection. Shop.UnitOfWork then builds an Entity Framework model over that same
 * connection, so repositories and raw SQL through Shop.Scalar read and write the same data. Open
 * must be called first and its connection kept open for the whole test.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.SQLite;
using Stubs;
using Valvidor.Domain;
using Valvidor.Domain.Repository;

namespace Valvidor.Domain.Tests
{
    // The caller's side of the library: its entities, unit of work, repositories and services.
    [Table("Orders")]
    public class Order
    {
        public int ID { get; set; }
        public string Customer { get; set; }
        public int Quantity { get; set; }
    }

    [Table("Products")]
    public class Product
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    public class ShopUnitOfWork : UnitOfWorkBase
    {
        public ShopUnitOfWork(ObjectContext context) : base(context) { }
    }

    public class OrderRepository : RepositoryBase<Order>
    {
        public OrderRepository(UnitOfWorkBase unitOfWork) : base(unitOfWork) { }
    }

    public class ProductRepository : RepositoryBase<Product>
    {
        public ProductRepository(UnitOfWorkBase unitOfWork) : base(unitOfWork) { }
    }

    public class OrderService : DomainServiceBase<Order>
    {
        public OrderService(IRepository<Order> repository, UnitOfWorkBase unitOfWork) : base(repository, unitOfWork) { }
    }

    public class ShopService : DomainServiceBase
    {
        public ShopService(IRepositoryBase[] repositories, UnitOfWorkBase unitOfWork) : base(repositories, unitOfWork) { }
    }

    /// <summary>
    /// A fresh in-memory SQLite database per test, with the tables created by plain SQL.
    /// </summary>
    public static class Shop
    {
        public static SQLiteConnection Open()
        {
            SqliteConfiguration.Use();
            // An in-memory SQLite database exists only while this connection stays open, so each
            // call yields an empty database.
            var connection = new SQLiteConnection("Data Source=:memory:");
            connection.Open();
            // Plain SQL creates both tables because the model is never used to generate the
            // schema.
            Scalar(connection, "CREATE TABLE Orders (ID INTEGER PRIMARY KEY AUTOINCREMENT, Customer TEXT, Quantity INTEGER NOT NULL);" +
                "CREATE TABLE Products (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT)");
            return connection;
        }

        public static ShopUnitOfWork UnitOfWork(SQLiteConnection connection)
        {
            var builder = new DbModelBuilder();
            builder.Entity<Order>();
            builder.Entity<Product>();
            // The model is built for this connection, compiled, and turned into an ObjectContext
            // on the same connection, so the unit of work sees the tables created in Open.
            return new ShopUnitOfWork(builder.Build(connection).Compile().CreateObjectContext<ObjectContext>(connection));
        }

        public static object Scalar(SQLiteConnection connection, string sql)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                // ExecuteScalar returns the first column of the first row, or null for statements
                // such as CREATE or INSERT, so the same helper both runs statements and reads
                // values.
                return command.ExecuteScalar();
            }
        }
    }
}
