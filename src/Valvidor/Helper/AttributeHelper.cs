namespace Valvidor.Helper
{
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Reflection;

    /// <summary>
    /// Reads the mapping attributes of entity types.
    /// </summary>
    public static class AttributeHelper
    {
        /// <summary>
        /// The table name given by T's TableAttribute.
        /// </summary>
        public static string GetTableAttribute<T>()
        {
            return typeof(T).GetCustomAttribute<TableAttribute>(true).Name;
        }
    }
}
