/*
 * Read-only repository over one Entity Framework ObjectSet, created from the context of the unit
 * of work passed to the constructor. Queries stay as IQueryable or deferred IEnumerable in the
 * synchronous methods. The async methods load results into lists before returning.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Valvidor.Domain.Repository;

namespace Valvidor.Domain
{
    public abstract class ReadonlyRepositoryBase<T> : IReadonlyRepository<T> where T : class
    {

        #region Declaration

        /// <summary>
        /// Belongs to the unit of work's ObjectContext, so it shares change tracking with every
        /// other repository built on the same UnitOfWorkBase.
        /// </summary>
        protected System.Data.Entity.Core.Objects.ObjectSet<T> ObjectSet;

        #endregion

        #region Constructor

        protected ReadonlyRepositoryBase(UnitOfWorkBase unitOfWork)
        {
            ObjectSet = unitOfWork.CreateObjectSet<T>();
        }

        #endregion

        #region IReadonlyRepository<T>

        public IQueryable<T> Fetch()
        {
            return ObjectSet.AsQueryable();
        }

        public T FindByID(object value)
        {
            object entity;
            // Builds the key from the qualified set name and the first key member only, so value
            // must match that single member. For container Shop, set Orders and key OrderId,
            // FindByID(42) looks up Shop.Orders with OrderId 42.
            var key = new EntityKey(
                string.Concat(ObjectSet.Context.DefaultContainerName, ".", ObjectSet.EntitySet.Name),
                ObjectSet.EntitySet.ElementType.KeyMembers[0].ToString(),
                value
                );

            // Checks the context's tracked objects before querying the store. When nothing
            // matches, entity stays null and the method returns null.
            ObjectSet.Context.TryGetObjectByKey(key, out entity);
            return entity as T;
        }

        public IEnumerable<T> FindAll()
        {
            // Deferred: the store is queried each time the result is enumerated.
            return ObjectSet.AsEnumerable();
        }

        public async Task<IEnumerable<T>> FindAllAsync()
        {
            return await ObjectSet.ToListAsync();
        }

        public IEnumerable<T> Find(Expression<Func<T, bool>> expression)
        {
            return ObjectSet.Where(expression).AsEnumerable();
        }

        public async Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> expression)
        {
            return await ObjectSet.Where(expression).ToListAsync();
        }

        public int CountAll()
        {
            return ObjectSet.Count();
        }

        public async Task<int> CountAllAsync()
        {
            return await ObjectSet.CountAsync();
        }

        public int Count(Expression<Func<T, bool>> expression)
        {
            return ObjectSet.Count(expression);
        }

        public async Task<int> CountAsync(Expression<Func<T, bool>> expression)
        {
            return await ObjectSet.CountAsync(expression);
        }

        #endregion

    }
}
