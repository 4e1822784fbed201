/*
 * Checks the EntityObject helpers GetEntitySetBase and MarkAsModified on the attribute-mapped Item
 * type. The test builds Entity Framework metadata by hand from three XML schemas, a conceptual
 * model, a store model for the SQLite provider and a mapping between them, then opens an
 * ObjectContext over the SQLite connection. It marks two detached items as modified and saves. The
 * stored rows show that naming properties writes only those properties, while naming none writes
 * the whole entity.
 */
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.IO;
using System.Xml;
using Valvidor.Helper.Extension;
using Xunit;

[assembly: EdmSchema]

namespace Valvidor.Domain.Tests
{
    /// <summary>
    /// An attribute-mapped EntityObject, the kind GetEntitySetBase and MarkAsModified take.
    /// </summary>
    [EdmEntityType(NamespaceName = "Stock", Name = "Item")]
    public class Item : EntityObject
    {
        /// <summary>
        /// Each setter calls ReportPropertyChanging and ReportPropertyChanged around the field
        /// write, which is how an EntityObject reports its changes to the state manager.
        /// </summary>
        private int id;
        private string name;
        private int count;

        [EdmScalarProperty(EntityKeyProperty = true, IsNullable = false)]
        public int ID { get => id; set { ReportPropertyChanging("ID"); id = value; ReportPropertyChanged("ID"); } }

        [EdmScalarProperty(IsNullable = true)]
        public string Name { get => name; set { ReportPropertyChanging("Name"); name = value; ReportPropertyChanged("Name"); } }

        [EdmScalarProperty(IsNullable = false)]
        public int Count { get => count; set { ReportPropertyChanging("Count"); count = value; ReportPropertyChanged("Count"); } }
    }

    public class EntityObjectTests
    {
        /// <summary>
        /// {0} and {1} are filled per schema, Int32 and String in the conceptual model and int and
        /// nvarchar in the store model, so one property list serves both.
        /// </summary>
        private const string Properties = "<Property Name='ID' Type='{0}' Nullable='false' /><Property Name='Name' Type='{1}' /><Property Name='Count' Type='{0}' Nullable='false' />";
        private const string Conceptual = "<Schema Namespace='Stock' xmlns='http://schemas.microsoft.com/ado/2009/11/edm'><EntityContainer Name='StockContainer'><EntitySet Name='Items' EntityType='Stock.Item' /></EntityContainer><EntityType Name='Item'><Key><PropertyRef Name='ID' /></Key>" + Properties + "</EntityType></Schema>";
        private const string Store = "<Schema Namespace='Stock.Store' Provider='System.Data.SQLite' ProviderManifestToken='data source=:memory:' xmlns='http://schemas.microsoft.com/ado/2009/11/edm/ssdl'><EntityContainer Name='StockStore'><EntitySet Name='Items' EntityType='Stock.Store.Items' /></EntityContainer><EntityType Name='Items'><Key><PropertyRef Name='ID' /></Key>" + Properties + "</EntityType></Schema>";
        private const string Mapping = "<Mapping Space='C-S' xmlns='http://schemas.microsoft.com/ado/2009/11/mapping/cs'><EntityContainerMapping StorageEntityContainer='StockStore' CdmEntityContainer='StockContainer'><EntitySetMapping Name='Items'><EntityTypeMapping TypeName='Stock.Item'><MappingFragment StoreEntitySet='Items'><ScalarProperty Name='ID' ColumnName='ID' /><ScalarProperty Name='Name' ColumnName='Name' /><ScalarProperty Name='Count' ColumnName='Count' /></MappingFragment></EntityTypeMapping></EntitySetMapping></EntityContainerMapping></Mapping>";

        /// <summary>
        /// Formats the template with the given type names and wraps the result in an XmlReader for
        /// the item collections.
        /// </summary>
        private static XmlReader Read(string xml, params object[] types) => XmlReader.Create(new StringReader(string.Format(xml, types)));

        [Fact]
        public void MarkAsModifiedSavesTheNamedPropertiesOrTheWholeEntity()
        {
            using (var sqlite = Shop.Open())
            {
                Shop.Scalar(sqlite, "CREATE TABLE Items (ID INT PRIMARY KEY, Name TEXT, Count INT NOT NULL); INSERT INTO Items VALUES (1, 'Pen', 1), (2, 'Ink', 2)");
                var conceptual = new EdmItemCollection(new[] { Read(Conceptual, "Int32", "String") });
                var store = new StoreItemCollection(new[] { Read(Store, "int", "nvarchar") });
                var mapping = new StorageMappingItemCollection(conceptual, store, new[] { Read(Mapping) });
                var workspace = new MetadataWorkspace(() => conceptual, () => store, () => mapping);
                // The false leaves the SQLite connection open after the context is disposed, and
                // DefaultContainerName lets the context find Items without a qualified name.
                using (var context = new ObjectContext(new EntityConnection(workspace, sqlite, false)) { DefaultContainerName = "StockContainer" })
                {
                    Assert.Equal("Items", context.GetEntitySetBase<Item>().Name);
                    // Only Count is marked modified, so row 1 keeps Name "Pen" in the table but
                    // gets Count 5.
                    context.MarkAsModified(new Item { ID = 1, Name = "Quill", Count = 5 }, "Count");
                    // With no names the whole entity is written, so row 2 gets Count 8 and Name
                    // "Ink".
                    context.MarkAsModified(new Item { ID = 2, Name = "Ink", Count = 8 });
                    // One row is saved for each of the two modified entities.
                    Assert.Equal(2, context.SaveChanges());
                    Assert.Equal("Pen 5,Ink 8", Shop.Scalar(sqlite, "SELECT GROUP_CONCAT(Name || ' ' || Count) FROM (SELECT * FROM Items ORDER BY ID)"));
                }
            }
        }
    }
}
