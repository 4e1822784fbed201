/*
 * Owns one ObjectContext shared by repositories and services. It hands out ObjectSets bound to
 * that context and saves all their pending changes together.
 */
using System;
using System.Data.Entity.Core.Objects;
using System.Threading.Tasks;

namespace Valvidor.Domain
{
    public abstract class UnitOfWorkBase : IDisposable
    {
        protected readonly ObjectContext Context;
        /// <summary>
        /// Exposes the same context instance the repositories' object sets use.
        /// </summary>
        public ObjectContext Master => Context;

        public UnitOfWorkBase(ObjectContext context)
        {
            Context = context;
        }

        public ObjectSet<T> CreateObjectSet<T>() where T : class
        {
            return Context.CreateObjectSet<T>();
        }

        /// <summary>
        /// Save changes synchronously.
        /// </summary>
        public int SaveChanges()
        {
            return Context.SaveChanges();
        }

        /// <summary>
        /// Save changes asynchronously.
        /// </summary>
        public async Task<int> SaveChangesAsync()
        {
            return await Context.SaveChangesAsync();
        }

        public void Dispose()
        {
            // A null context makes Dispose a no-op.
            if (Context == null) return;
            Context.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
