/*
 * Provides generic create, read, update and delete access for records keyed by a Guid, running
 * every statement on the connection and transaction given to the constructor. The table name comes
 * from an attribute on T. Add(T) and both Update overloads bind the object returned by the
 * overridable Mapping. The column-list Add builds its parameters by reflection instead. Lookups
 * and deletes filter on the ID column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using System.Reflection;
using System.Data;
using Valvidor.Helper;

namespace Valvidor.Domain
{
    public abstract class DapperRepositoryGuid<T> : IDapperRepository<T>, IDapperRepositoryGuid<T> where T : IBaseRecord<Guid>
    {
        protected IDbTransaction Transaction { get; set; }
        protected IDbConnection Connection { get; set; }

        public DapperRepositoryGuid(IDbConnection connection, IDbTransaction transaction)
        {
            this.Connection = connection;
            this.Transaction = transaction;
        }
        /// <summary>
        /// Read from T's attribute again on every access rather than cached.
        /// </summary>
        private string TableName
        {
            get
            {
                return AttributeHelper.GetTableAttribute<T>();
            }
        }
        /// <summary>
        /// The default passes the record itself, so its public properties become the statement
        /// parameters.
        /// </summary>
        protected internal virtual object Mapping(T item)
        {
            return item;
        }
        public virtual T Add(T item)
        {
            object parameters = this.Mapping(item);
            // The returned key overwrites item.ID, so the caller gets the same instance back
            // carrying its new key.
            item.ID = this.Connection.Insert<Guid>(this.Transaction, this.TableName, parameters, null);
            return item;
        }
        /// <summary>
        /// Skips Mapping: only public properties of the runtime type whose names exactly match an
        /// entry in columns become parameters.
        /// </summary>
        public virtual T Add(T item, string[] columns)
        {
            DynamicParameters parameters = new DynamicParameters();
            PropertyInfo[] properties = item.GetType().GetProperties();
            foreach (PropertyInfo property in properties)
            {
                if (columns.Contains(property.Name))
                {
                    parameters.Add(property.Name, property.GetValue(item));
                }
            }
            string sql = DynamicQuery.GetInsertQuery(this.TableName, parameters, columns);
            // The first column of the first returned row becomes the ID; with no row, ID gets
            // Guid's default value.
            item.ID = this.Connection.Query<Guid>(sql, parameters, this.Transaction).FirstOrDefault();
            return item;
        }
        public virtual int Update(T item)
        {
            object parameters = this.Mapping(item);
            // The SQL text is built from item, while the bound values come from the Mapping
            // result.
            string sql = DynamicQuery.GetUpdateQuery(this.TableName, item, null);
            int affectedRows = this.Connection.Execute(sql, parameters, this.Transaction);
            return affectedRows;
        }
        public virtual int Update(T item, string[] columns)
        {
            object parameters = this.Mapping(item);
            string sql = DynamicQuery.GetUpdateQuery(this.TableName, item, columns);
            int affectedRows = this.Connection.Execute(sql, parameters, this.Transaction);
            return affectedRows;
        }
        public virtual int Remove(T item)
        {
            string sql = String.Format("DELETE FROM {0} WHERE ID=@ID", this.TableName);
            int affectedRows = this.Connection.Execute(sql, new { ID = item.ID }, this.Transaction);
            return affectedRows;
        }
        public virtual int Remove(Guid id)
        {
            string sql = String.Format("DELETE FROM {0} WHERE ID=@ID", this.TableName);
            int affectedRows = this.Connection.Execute(sql, new { ID = id }, this.Transaction);
            return affectedRows;
        }
        public virtual T FindByID(Guid id)
        {
            string sql = String.Format("SELECT * FROM {0} WHERE ID=@ID", this.TableName);
            // SingleOrDefault yields default(T) when no row matches and throws if more than one
            // does.
            T item = this.Connection.Query<T>(sql, new { ID = id }, this.Transaction).SingleOrDefault();
            return item;
        }
        public virtual IEnumerable<T> Find(string query, object param)
        {
            // query is placed verbatim after WHERE, so its @ names must match members of param.
            string sql = String.Format("SELECT * FROM {0} WHERE {1}", this.TableName, query);
            IEnumerable<T> items = this.Connection.Query<T>(sql, param, this.Transaction);
            return items;
        }
        public virtual IEnumerable<T> Find(dynamic param)
        {
            // The same param object produces the WHERE text and binds its values.
            return this.Find(DynamicQuery.GetWhereQuery(param), param);
        }
        public virtual IEnumerable<T> FindAll()
        {
            string sql = String.Format("SELECT * FROM {0}", this.TableName);
            IEnumerable<T> items = this.Connection.Query<T>(sql, null, this.Transaction);
            return items;
        }
    }
}
