/*
 * Builds and runs raw SQL text against an Entity Framework ObjectContext: inserts, updates,
 * deletes and selects on the table named by AttributeHelper.GetTableAttribute<T>(), calls to
 * table-valued functions and stored procedures, and helpers for entity attachment and ADO.NET
 * commands. Callers pass parameter values as an object, which is either a Dictionary<string,
 * object> or an object handed to ConvertToDictionary. The private GenerateFilter, GenerateSet and
 * GenerateInsertSet turn those values into SqlParameter arrays and, when given StringBuilders,
 * into matching WHERE, SET or column and value text. Each public method formats the SQL and passes
 * it with the parameters to ExecuteStoreCommand or ExecuteStoreQuery. Each sync member and its
 * async twin build the SQL the same way and differ only in the final call.
 */
namespace Valvidor.Helper.Extension
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Entity;
    using System.Data.Entity.Core.EntityClient;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Data.Entity.Core.Metadata.Edm;
    using Valvidor.Domain.Extension;

    /// <summary>
    /// Extensions around the ObjectContext.
    /// </summary>
    public static class ObjectContextExtension
    {
        #region UPDATE

        public static int SqlInsert<T>(this ObjectContext context,
            object dynamicParameters)
        {
            StringBuilder insertColumns = new StringBuilder();
            StringBuilder insertValues = new StringBuilder();

            // Both builders are filled here in the same enumeration order, so the Nth column lines
            // up with the Nth @value. For entries Name and Age, the text becomes "INSERT INTO
            // table(Name,Age) VALUES(@Name,@Age)".
            var insertParameters = GenerateInsertSet(insertColumns, insertValues, dynamicParameters);

            string objectName = AttributeHelper.GetTableAttribute<T>();
            return context.ExecuteStoreCommand(string.Format("INSERT INTO {0}({1}) VALUES({2})", objectName, insertColumns, insertValues), insertParameters);
        }

        public static async Task<int> SqlInsertAsync<T>(this ObjectContext context,
            object dynamicParameters)
        {
            StringBuilder insertColumns = new StringBuilder();
            StringBuilder insertValues = new StringBuilder();

            var insertParameters = GenerateInsertSet(insertColumns, insertValues, dynamicParameters);

            string objectName = AttributeHelper.GetTableAttribute<T>();
            // Same statement as SqlInsert; only the execution is awaited.
            return await context.ExecuteStoreCommandAsync(string.Format("INSERT INTO {0}({1}) VALUES({2})", objectName, insertColumns, insertValues), insertParameters);
        }

        public static int SqlUpdate<T>(this ObjectContext context,
            object dynamicValues,
            object dynamicParameters = null)
        {
            StringBuilder sqlFilter = new StringBuilder();
            StringBuilder updateSet = new StringBuilder();
            // Filter parameters are named by key and set parameters by key plus "_set", so one
            // column can appear in both without a name clash. Setting Status to 2 where Status is
            // 1 yields "UPDATE table  SET Status = @Status_set  WHERE Status = @Status" with the
            // parameters Status=1 and Status_set=2.
            var sqlParameters = GenerateFilter(sqlFilter, dynamicParameters);
            var updateParameters = GenerateSet(updateSet, dynamicValues);

            string objectName = AttributeHelper.GetTableAttribute<T>();
            // Both arrays go into one list because ExecuteStoreCommand takes a single parameter
            // array. When dynamicParameters is null the filter is empty, there is no WHERE clause,
            // and the update reaches every row.
            List<SqlParameter> unionParameters = new List<SqlParameter>();
            unionParameters.AddRange(sqlParameters);
            unionParameters.AddRange(updateParameters);

            return context.ExecuteStoreCommand(string.Format("UPDATE {0} {1} {2}", objectName, updateSet, sqlFilter), unionParameters.ToArray());
        }

        public static async Task<int> SqlUpdateAsync<T>(this ObjectContext context,
            object dynamicValues,
            object dynamicParameters = null)
        {
            StringBuilder sqlFilter = new StringBuilder();
            StringBuilder updateSet = new StringBuilder();
            var sqlParameters = GenerateFilter(sqlFilter, dynamicParameters);
            var updateParameters = GenerateSet(updateSet, dynamicValues);

            string objectName = AttributeHelper.GetTableAttribute<T>();
            List<SqlParameter> unionParameters = new List<SqlParameter>();
            unionParameters.AddRange(sqlParameters);
            unionParameters.AddRange(updateParameters);

            // Same statement as SqlUpdate; only the execution is awaited.
            return await context.ExecuteStoreCommandAsync(string.Format("UPDATE {0} {1} {2}", objectName, updateSet, sqlFilter), unionParameters.ToArray());
        }



        public static int SqlDelete<T>(this ObjectContext context,
            object dynamicParameters = null)
        {
            StringBuilder sqlFilter = new StringBuilder();
            // A null dynamicParameters leaves sqlFilter empty, so the DELETE has no WHERE clause
            // and removes every row of the table.
            var sqlParameters = GenerateFilter(sqlFilter, dynamicParameters);
            string objectName = AttributeHelper.GetTableAttribute<T>();

            return context.ExecuteStoreCommand(string.Format("DELETE FROM {0} {1}", objectName, sqlFilter), sqlParameters);
        }

        public static async Task<int> SqlDeleteAsync<T>(this ObjectContext context,
            object dynamicParameters = null)
        {
            StringBuilder sqlFilter = new StringBuilder();
            var sqlParameters = GenerateFilter(sqlFilter, dynamicParameters);
            string objectName = AttributeHelper.GetTableAttribute<T>();

            // Same statement as SqlDelete; only the execution is awaited.
            return await context.ExecuteStoreCommandAsync(string.Format("DELETE FROM {0} {1}", objectName, sqlFilter), sqlParameters);
        }

        public static int SqlDeleteMany<T>(this ObjectContext context,
            IEnumerable<string> ids)
        {
            string objectName = AttributeHelper.GetTableAttribute<T>();
            // The ids are joined into one string with each id in parentheses, for example "3" and
            // "17" become "(3),(17)". They are sent as a single parameter, so the statement needs
            // no per-id parameters.
            SqlParameter[] sqlParameters = new SqlParameter[] {
                new SqlParameter("ids", string.Format("({0})", string.Join("),(", ids.ToArray())))
            };
            // A row matches when its ID, converted to text and wrapped in parentheses, occurs
            // inside @ids. The parentheses keep an ID of 7 from matching "(17)": "(7)" is not a
            // substring of "(3),(17)", though "7)" is.
            return context.ExecuteStoreCommand(string.Format(@"DELETE FROM {0} WHERE @ids LIKE '%(' + CONVERT(VARCHAR(MAX), ID) + ')%'", objectName), sqlParameters);
        }

        public static async Task<int> SqlDeleteManyAsync<T>(this ObjectContext context,
            IEnumerable<string> ids)
        {
            string objectName = AttributeHelper.GetTableAttribute<T>();
            SqlParameter[] sqlParameters = new SqlParameter[] {
                new SqlParameter("ids", string.Format("({0})", string.Join("),(", ids.ToArray())))
            };
            // Same matching as SqlDeleteMany; only the execution is awaited.
            return await context.ExecuteStoreCommandAsync(string.Format(@"DELETE FROM {0} WHERE @ids LIKE '%(' + CONVERT(VARCHAR(MAX), ID) + ')%'", objectName), sqlParameters);
        }

        #endregion

        #region QUERY

        public static IEnumerable<T> Query<T>(this ObjectContext context,
            object dynamicParameters = null)
        {
            StringBuilder sqlFilter = new StringBuilder();
            var sqlParameters = GenerateFilter(sqlFilter, dynamicParameters);

            string objectName = AttributeHelper.GetTableAttribute<T>();

            // ToList reads every row before returning, so the result stays usable after the reader
            // closes. A null filter selects the whole table.
            return context.ExecuteStoreQuery<T>(string.Format("SELECT * FROM {0} {1}", objectName, sqlFilter), sqlParameters).ToList<T>();
        }

        public static async Task<ObjectResult<T>> QueryAsync<T>(this ObjectContext context,
            object dynamicParameters = null)
        {
            StringBuilder sqlFilter = new StringBuilder();
            var sqlParameters = GenerateFilter(sqlFilter, dynamicParameters);
            string objectName = AttributeHelper.GetTableAttribute<T>();

            // The ObjectResult is returned unread. It is a forward-only result that can be
            // enumerated only once.
            return await context.ExecuteStoreQueryAsync<T>(string.Format("SELECT * FROM {0} {1}", objectName, sqlFilter), sqlParameters);
        }

        #endregion

        #region UDF

        public static IEnumerable<T> UdfQuery<T>(this ObjectContext context, string storedFunction,
            object dynamicParameters = null)
        {
            // The single-argument GenerateFilter passes no builder, so only parameters are
            // produced. GetStringParameterKeys supplies the argument text placed between the
            // parentheses of the function call.
            var sqlParameters = GenerateFilter(dynamicParameters);
            string parameters = sqlParameters.GetStringParameterKeys();
            return context.ExecuteStoreQuery<T>(string.Format("SELECT * FROM {0}({1})", storedFunction, parameters), sqlParameters).ToList<T>();
        }

        public static async Task<ObjectResult<T>> UdfQueryAsync<T>(this ObjectContext context, string storedFunction,
            object dynamicParameters = null)
        {
            var sqlParameters = GenerateFilter(dynamicParameters);
            string parameters = sqlParameters.GetStringParameterKeys();
            return await context.ExecuteStoreQueryAsync<T>(string.Format("SELECT * FROM {0}({1})", storedFunction, parameters), sqlParameters);
        }

        public static IEnumerable<T> UdfQuery<T>(this ObjectContext context, object dynamicParameters = null)
        {
            var sqlParameters = GenerateFilter(dynamicParameters);
            string parameters = sqlParameters.GetStringParameterKeys();
            // The type name of T serves as both the function name and the row type. The <Tout,
            // Tin> overloads below separate the two.
            return context.ExecuteStoreQuery<T>(string.Format("SELECT * FROM {0}({1})", typeof(T).Name, parameters), sqlParameters).ToList<T>();
        }

        public static async Task<ObjectResult<T>> UdfQueryAsync<T>(this ObjectContext context,
            object dynamicParameters = null)
        {
            var sqlParameters = GenerateFilter(dynamicParameters);
            string parameters = sqlParameters.GetStringParameterKeys();
            return await context.ExecuteStoreQueryAsync<T>(string.Format("SELECT * FROM {0}({1})", typeof(T).Name, parameters), sqlParameters);
        }

        #endregion

        #region USP

        public static bool UspQuery(this ObjectContext context, string storedProcedureName,
            object dynamicParameters = null)
        {
            // A SqlParameter[] is passed through unchanged, which lets callers set direction, type
            // or size themselves. Any other object, or null, goes through GenerateFilter.
            var isSqlParameterType = dynamicParameters != null && dynamicParameters.GetType().IsArray && typeof(SqlParameter).IsAssignableFrom(dynamicParameters.GetType().GetElementType());
            SqlParameter[] sqlParameters = isSqlParameterType ?
                (SqlParameter[])dynamicParameters :
                GenerateFilter(dynamicParameters);

            var parameters = sqlParameters.GetStringParameterKeys();

            // The result is true only when the affected-row count is above zero. A count of zero,
            // or the negative value returned when no count is reported, gives false.
            return context.ExecuteStoreCommand(string.Format("EXEC {0} {1}", storedProcedureName, parameters), sqlParameters) > 0;
        }

        public static async Task<int> UspQueryAsync(this ObjectContext context, string storedProcedureName,
            object dynamicParameters = null)
        {
            var isSqlParameterType = dynamicParameters != null && dynamicParameters.GetType().IsArray && typeof(SqlParameter).IsAssignableFrom(dynamicParameters.GetType().GetElementType());
            SqlParameter[] sqlParameters = isSqlParameterType ? 
                (SqlParameter[])dynamicParameters : 
                GenerateFilter(dynamicParameters);

            var parameters = sqlParameters.GetStringParameterKeys();

            // Unlike UspQuery, this returns the raw affected-row count, so callers must compare it
            // themselves.
            return await context.ExecuteStoreCommandAsync(string.Format("EXEC {0} {1}", storedProcedureName, parameters), sqlParameters);
        }

        public static IEnumerable<T> UspQuery<T>(this ObjectContext context,
            object dynamicParameters = null)
        {
            var sqlParameters = GenerateFilter(dynamicParameters);
            string parameters = sqlParameters.GetStringParameterKeys();
            // The procedure name is the type name of T, and its result set is read into T rows and
            // fully listed.
            return context.ExecuteStoreQuery<T>(string.Format("EXEC {0} {1}", typeof(T).Name, parameters), sqlParameters).ToList<T>();
        }

        public static async Task<ObjectResult<T>> UspQueryAsync<T>(this ObjectContext context,
            object dynamicParameters = null)
        {
            var sqlParameters = GenerateFilter(dynamicParameters);
            string parameters = sqlParameters.GetStringParameterKeys();
            return await context.ExecuteStoreQueryAsync<T>(string.Format("EXEC {0} {1}", typeof(T).Name, parameters), sqlParameters);
        }

        #endregion

        #region UC
        public static IEnumerable<Tout> UdfQuery<Tout, Tin>(this ObjectContext context, object dynamicParameters = null)
        {
            var sqlParameters = GenerateFilter(dynamicParameters);
            string parameters = sqlParameters.GetStringParameterKeys();
            // Tin only supplies the function name through typeof(Tin).Name, while rows are read
            // into Tout. This separates the name from the shape of its results.
            return context.ExecuteStoreQuery<Tout>(string.Format("SELECT * FROM {0}({1})", typeof(Tin).Name, parameters), sqlParameters).ToList<Tout>();
        }

        public static async Task<ObjectResult<Tout>> UdfQueryAsync<Tout, Tin>(this ObjectContext context,
            object dynamicParameters = null)
        {
            var sqlParameters = GenerateFilter(dynamicParameters);
            string parameters = sqlParameters.GetStringParameterKeys();
            return await context.ExecuteStoreQueryAsync<Tout>(string.Format("SELECT * FROM {0}({1})", typeof(Tin).Name, parameters), sqlParameters);
        }

        public static IEnumerable<Tout> UspQuery<Tout, Tin>(this ObjectContext context,
            object dynamicParameters = null)
        {
            var sqlParameters = GenerateFilter(dynamicParameters);
            string parameters = sqlParameters.GetStringParameterKeys();
            // Tin only supplies the procedure name, and the result set is mapped to Tout and fully
            // read before returning.
            return context.ExecuteStoreQuery<Tout>(string.Format("EXEC {0} {1}", typeof(Tin).Name, parameters), sqlParameters).ToList<Tout>();
        }

        public static async Task<ObjectResult<Tout>> UspQueryAsync<Tout, Tin>(this ObjectContext context,
            object dynamicParameters = null)
        {
            var sqlParameters = GenerateFilter(dynamicParameters);
            string parameters = sqlParameters.GetStringParameterKeys();
            return await context.ExecuteStoreQueryAsync<Tout>(string.Format("EXEC {0} {1}", typeof(Tin).Name, parameters), sqlParameters);
        }
        #endregion

        #region LINQ

        /// <summary>
        /// Attaches an entity to a context if it has been detached.
        /// </summary>
        /// <typeparam name="T">The entity framework class to operate against.</typeparam>
        /// <param name="context">The context that the entity is no longer attached to.</param>
        /// <param name="entity">The entity to attach.</param>
        public static void AttachIfDetach<T>(this ObjectContext context, T entity)
            where T : class
        {
            // A null entity is rejected first, because TryGetObjectStateEntry and Attach cannot
            // work with it.
            if (entity == null)
            {
                throw new ArgumentNullException("Entity");
            }

            ObjectStateEntry entry;
            // An entity needs attaching when the state manager has no entry for it or has one
            // marked Detached. An entity already tracked in any other state is left as it is.
            if (!context.ObjectStateManager.TryGetObjectStateEntry(entity, out entry) || entry.State == EntityState.Detached)
            {
                var objectSet = context.CreateObjectSet<T>();

                // Lets the context know that this entity should be in a unchanged state.
                objectSet.Attach(entity);
            }
        }
        #endregion

        #region IDBCOMMAND

        public static void ExecuteCommand(this IDbCommand dbCommand,
            CommandType commandType,
            string commandText,
            IDbTransaction dbTransaction = null,
            bool forceExecute = true)
        {
            // The transaction is set only when one is given, so a transaction already on the
            // command is kept when none is passed.
            if(dbTransaction != null) dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = commandType;
            dbCommand.CommandText = commandText;
            
            // With forceExecute false the command is only configured, so the caller can add
            // parameters and run it later.
            if(forceExecute) dbCommand.ExecuteNonQuery();
        }

        public static IDbCommand CreateCommand(this IDbConnection dbConnection,
            CommandType commandType,
            string commandText,
            IDbTransaction dbTransaction = null,
            bool forceExecute = true)
        {
            // The command is returned even after it has been executed, and it is not disposed
            // here, so the caller owns it.
            var dbCommand = dbConnection.CreateCommand();
            if (dbTransaction != null) dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = commandType;
            dbCommand.CommandText = commandText;
            
            if(forceExecute) dbCommand.ExecuteNonQuery();

            return dbCommand;
        }

        #endregion

        #region HELPERS

        public static IDbConnection GetStoredConnection(this ObjectContext context)
        {
            // The direct cast throws if the context's connection is not an EntityConnection.
            // StoreConnection is the underlying provider connection, for example a SqlConnection.
            var connection = (EntityConnection)context.Connection;
            return connection.StoreConnection;
        }

        public static int ExecuteScalar(this ObjectContext context, string query)
        {
            // The query's first column must be readable as int. With no rows FirstOrDefault
            // returns 0, so an empty result and a real zero look the same.
            return context.ExecuteStoreQuery<int>(query).FirstOrDefault();
        }

        public static EntitySetBase GetEntitySetBase<T>(this ObjectContext context) where T : EntityObject
        {
            var container = context.MetadataWorkspace
                    .GetEntityContainer(context.DefaultContainerName, DataSpace.CSpace);


            // Entity sets of the conceptual model are matched by element type name only, without
            // namespace. Single throws when no set, or more than one, has that name.
            return container
                    .BaseEntitySets
                    .Single(x => x.ElementType.Name == typeof(T).Name);
        }

        public static void MarkAsModified<T>(this ObjectContext context, T entity, params string[] modifiedProperties)
            where T : EntityObject
        {
            // Tell the ObjectContext that it exists.
            var objectSet = context.CreateObjectSet<T>();
            // Attach must come first, because GetObjectStateEntry throws for an entity the context
            // does not track. After attaching, the entry is Unchanged.
            objectSet.Attach(entity);

            // Force the ObjectContext into thinking that a property has changed.
            var manager = context.ObjectStateManager;
            var entry = manager.GetObjectStateEntry(entity);

            // With property names given, only those properties are flagged, so an update writes
            // just those columns. With none, the whole entity is marked Modified.
            if (modifiedProperties.Length > 0)
            {
                foreach (var property in modifiedProperties)
                    entry.SetModifiedProperty(property);
            }
            else
            {
                manager.ChangeObjectState(entity, EntityState.Modified);
            }
        }

        #endregion

        #region PRIVATE

        static SqlParameter[] GenerateFilter(object dynamicParameters)
        {
            return GenerateFilter(null, dynamicParameters);
        }

        static SqlParameter[] GenerateFilter(StringBuilder where, object dynamicParameters)
        {
            // A Dictionary<string, object> is used as it is. Any other non-null object is
            // converted by ConvertToDictionary, and null gives no parameters and no WHERE text.
            var evaluatedparameters = dynamicParameters != null ?
                            (dynamicParameters is Dictionary<string, object> ?
                                (IDictionary<string, object>)dynamicParameters :
                                dynamicParameters.ConvertToDictionary()) : null;

            List<SqlParameter> sqlParameters = new List<SqlParameter>();
            if (evaluatedparameters != null)
            {
                // Null values become DBNull.Value, because a SqlParameter with a null value is
                // treated as not supplied.
                evaluatedparameters.ForEach(x => sqlParameters.Add(new SqlParameter(x.Key, x.Value ?? DBNull.Value)));
                // A null value is written as "IS NULL" instead of "= @key", since "= NULL" never
                // matches in SQL. Its DBNull parameter is still added but is unused in the text.
                // Name="a" and Deleted=null give " WHERE Name = @Name AND Deleted IS NULL".
                if (where != null)
                {
                    where.Append(" WHERE " + string.Join(" AND ", evaluatedparameters.Select(x => string.Format(x.Value == null ? "{0} IS NULL" : "{0} = @{0}", x.Key)).ToArray()));
                }
            }

            return sqlParameters.ToArray();
        }

        static SqlParameter[] GenerateSet(StringBuilder set, object dynamicValues)
        {
            // Unlike GenerateFilter, even a Dictionary is passed through ConvertToDictionary here.
            var evaluatedparameters = dynamicValues != null ?
                            dynamicValues.ConvertToDictionary() : null;

            List<SqlParameter> sqlParameters = new List<SqlParameter>();

            // The suffix keeps SET parameter names apart from the WHERE parameter names
            // GenerateFilter makes from the same keys, which SqlUpdate sends together.
            string suffix = "_set";

            if (evaluatedparameters != null)
            {
                evaluatedparameters.ForEach(x =>
                {
                    var param = new SqlParameter(x.Key + suffix, x.Value ?? DBNull.Value);
                    sqlParameters.Add(param);
                });
                if (set != null)
                {
                    // Each entry becomes "key = @key_set", comma-joined. Null values are assigned
                    // through their DBNull parameter, so "= @key_set" sets the column to NULL.
                    set.Append(" SET " + string.Join(",", evaluatedparameters.Select(x => string.Format("{0} = @{1}{2}", x.Key, x.Key, suffix)).ToArray()));
                }
            }

            return sqlParameters.ToArray();
        }

        static SqlParameter[] GenerateInsertSet(StringBuilder columns, StringBuilder values, object dynamicValues)
        {
            // With null values both builders stay empty, and the INSERT is formatted with empty
            // column and value lists.
            var evaluatedparameters = dynamicValues != null ?
                            dynamicValues.ConvertToDictionary() : null;

            List<SqlParameter> sqlParameters = new List<SqlParameter>();

            if (evaluatedparameters != null)
            {
                evaluatedparameters.ForEach(x =>
                {
                    // Parameters use the bare key, matching the "@key" placeholders built below.
                    var param = new SqlParameter(x.Key, x.Value ?? DBNull.Value);
                    sqlParameters.Add(param);
                });
                columns.Append(string.Join(",", evaluatedparameters.Select(x => x.Key).ToArray()));
                values.Append(string.Join(",", evaluatedparameters.Select(x => string.Format("@{0}", x.Key)).ToArray()));
            }

            return sqlParameters.ToArray();
        }

        #endregion
    }
}
