namespace Valvidor.Helper.Extension
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Extensions around plain objects.
    /// </summary>
    public static class ObjectExtension
    {
        /// <summary>
        /// Maps each public property name of the object to its value.
        /// </summary>
        public static IDictionary<string, object> ConvertToDictionary(this object source)
        {
            return source.GetType().GetProperties().ToDictionary(x => x.Name, x => x.GetValue(source));
        }
    }
}
