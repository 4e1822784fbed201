using System;
using System.Data;
using System.Linq;
using Dapper;
using Valvidor.Helper.Extension;

namespace Valvidor.Domain
{
    /// <summary>
    /// Builds the SQL Server statements of the Dapper repositories; every value is sent as an
    /// @ parameter named after its property, but a null filter value is matched with IS NULL.
    /// </summary>
    public static class DynamicQuery
    {
        /// <summary>
        /// Runs the insert built by GetInsertQuery and returns the key the database made.
        /// </summary>
        public static T Insert<T>(this IDbConnection connection, IDbTransaction transaction, string tableName, object param, string[] columns)
        {
            string sql = GetInsertQuery(tableName, param, columns);
            return connection.ExecuteScalar<T>(sql, param, transaction);
        }
        /// <summary>
        /// With no columns, every public property of item but ID is inserted.
        /// </summary>
        public static string GetInsertQuery(string tableName, object item, string[] columns)
        {
            string[] names = columns ?? GetColumns(item);
            return String.Format("INSERT INTO {0} ({1}) OUTPUT INSERTED.ID VALUES ({2})",
                tableName, String.Join(", ", names), String.Join(", ", names.Select(x => "@" + x)));
        }
        /// <summary>
        /// With no columns, every public property of item but ID is set; the row is matched by ID.
        /// </summary>
        public static string GetUpdateQuery(string tableName, object item, string[] columns)
        {
            string[] names = columns ?? GetColumns(item);
            return String.Format("UPDATE {0} SET {1} WHERE ID=@ID", tableName, String.Join(", ", names.Select(x => x + "=@" + x)));
        }
        public static string GetWhereQuery(object param)
        {
            return String.Join(" AND ", param.ConvertToDictionary().Select(x => x.Value == null ? x.Key + " IS NULL" : x.Key + "=@" + x.Key));
        }
        private static string[] GetColumns(object item)
        {
            return item.ConvertToDictionary().Keys.Where(x => x != "ID").ToArray();
        }
    }
}
