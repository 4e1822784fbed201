// A caller of the library, on the stubs: an in-memory SQLite database stands in for SQL Server.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Linq;
using Stubs;
using Valvidor.Domain;
using Valvidor.Domain.Event;
using Valvidor.Domain.Repository;
using Valvidor.Helper.Extension;

// The SQLite and SqlClient providers are registered with Entity Framework before any model is
// built below; calling Use again does nothing because of its used flag.
SqliteConfiguration.Use();
var sqlite = new SQLiteConnection("Data Source=:memory:");
// An in-memory SQLite database lives only while its connection stays open, so this one connection
// is opened once and shared by every step below.
sqlite.Open();
// Readers.ID defaults to randomblob(16), so an insert that leaves ID out still gets a 16-byte key
// made by the database.
new SQLiteCommand("CREATE TABLE Books (ID INTEGER PRIMARY KEY AUTOINCREMENT, Title TEXT, Pages INTEGER NOT NULL);" +
    "CREATE TABLE Readers (ID UNIQUEIDENTIFIER PRIMARY KEY DEFAULT (randomblob(16)), Name TEXT)", sqlite).ExecuteNonQuery();

var builder = new DbModelBuilder();
builder.Entity<Book>();
// The model is compiled against the open SQLite connection, and the ObjectContext is created over
// that same connection.
using (var unitOfWork = new LibraryUnitOfWork(builder.Build(sqlite).Compile().CreateObjectContext<ObjectContext>(sqlite)))
{
    var books = new BookService(new BookRepository(unitOfWork), unitOfWork);
    // Both books go into the empty Books table, so AUTOINCREMENT gives them IDs 1 and 2;
    // GetByID(2) below relies on this.
    Console.WriteLine("Added books, entries saved: " + books.AddMany(new[] { new Book { Title = "Emma", Pages = 474 }, new Book { Title = "Ulysses", Pages = 730 } }));
    Console.WriteLine("Book 2: " + books.GetByID(2).Title);
    // Of 474 and 730 pages, only Ulysses is over 500, so this prints one title.
    Console.WriteLine("Books over 500 pages: " + string.Join(", ", books.Fetch().Where(x => x.Pages > 500).Select(x => x.Title)));
}

// The factory is set before Raise; for BookLent it yields a LendingLog, which prints the title.
DomainEventManager.DomainEventHandlerFactory = new HandlerFactory();
DomainEventManager.Raise(new BookLent { Title = "Emma" });

// SqlServerStandIn wraps the same SQLite connection, so it sees the Readers table created above
// and translates each T-SQL statement before SQLite runs it.
var server = new SqlServerStandIn(sqlite);
var readers = new ReaderRepository(server);
var ann = readers.Add(new Reader { Name = "Ann" });
Console.WriteLine("Reader added with key " + ann.ID + ", found by it: " + readers.FindByID(ann.ID).Name);

// The SqlClient provider info with the "2008" token makes Entity Framework emit T-SQL, which the
// SqlServerStandIn connection translates; the Books rows saved in the first block are still in the
// open database.
var context = builder.Build(new DbProviderInfo("System.Data.SqlClient", "2008")).Compile().CreateObjectContext<ObjectContext>(server);
// The anonymous object filters on Title, so Single finds the one Ulysses row and prints 730.
Console.WriteLine("Query for Ulysses: " + context.Query<Book>(new { Title = "Ulysses" }).Single().Pages + " pages");

/// <summary>
/// This Table name is what AttributeHelper.GetTableAttribute returns for Book.
/// </summary>
[Table("Books")]
public class Book
{
    public int ID { get; set; }
    public string Title { get; set; }
    public int Pages { get; set; }
}

[Table("Readers")]
public class Reader : IBaseRecord<Guid>
{
    public Guid ID { get; set; }
    public string Name { get; set; }
}

public class BookLent : IDomainEvent
{
    public string Title { get; set; }
}

public class LibraryUnitOfWork : UnitOfWorkBase
{
    public LibraryUnitOfWork(ObjectContext context) : base(context) { }
}

public class BookRepository : RepositoryBase<Book>
{
    public BookRepository(UnitOfWorkBase unitOfWork) : base(unitOfWork) { }
}

public class BookService : DomainServiceBase<Book>
{
    public BookService(IRepository<Book> repository, UnitOfWorkBase unitOfWork) : base(repository, unitOfWork) { }
}

public class ReaderRepository : DapperRepositoryGuid<Reader>
{
    /// <summary>
    /// The null is the transaction argument, so this repository's statements run without one.
    /// </summary>
    public ReaderRepository(IDbConnection connection) : base(connection, null) { }
}

public class LendingLog : IDomainEventHandler<BookLent>
{
    public void Handle(BookLent args)
    {
        Console.WriteLine("Event handled: " + args.Title + " lent");
    }
}

public class HandlerFactory : IDomainEventHandlerFactory
{
    public IEnumerable<IDomainEventHandler<T>> GetDomainEventHandlersFor<T>(T domainEvent) where T : IDomainEvent
    {
        // OfType keeps LendingLog only when T is BookLent; for any other event type the sequence
        // is empty and no handler runs.
        return new[] { new LendingLog() }.OfType<IDomainEventHandler<T>>();
    }
}
