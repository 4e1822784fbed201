/*
 * Adds write staging to the read-only base. Every method changes only the tracked state of the
 * shared ObjectContext, so nothing is written until the unit of work saves.
 */
using System.Data.Entity;
using Valvidor.Domain.Repository;

namespace Valvidor.Domain
{
    public abstract class RepositoryBase<T> : ReadonlyRepositoryBase<T>, IRepository<T> where T : class
    {
        protected RepositoryBase(UnitOfWorkBase unitOfWork)
            : base(unitOfWork)
        {
        }
        #region IRepository<T>

        public void Add(T entity)
        {
            ObjectSet.AddObject(entity);
        }

        public void Attach(T entity, params string[] properties)
        {
            ObjectSet.Attach(entity);
            var objectStateManager = ObjectSet.Context.ObjectStateManager;
            var entityEntry = objectStateManager.GetObjectStateEntry(entity);
            // Attach leaves the entity Unchanged. With names such as Attach(user, "Email"), only
            // those properties are flagged for the update. With no names, the whole entity becomes
            // Modified.
            if (properties.Length != 0)
            {
                foreach (var property in properties)
                    entityEntry.SetModifiedProperty(property);
            }
            else
                objectStateManager.ChangeObjectState(entity, EntityState.Modified);
        }

        public void Delete(T entity)
        {
            System.Data.Entity.Core.Objects.ObjectStateEntry objectStateEntry;
            var detached = true;

            // DeleteObject needs a tracked entity, so one that is untracked or detached is
            // attached before being marked for deletion.
            if (ObjectSet.Context.ObjectStateManager.TryGetObjectStateEntry(entity, out objectStateEntry))
            {
                detached = objectStateEntry.State == EntityState.Detached;
            }

            if (detached)
            {
                ObjectSet.Attach(entity);
            }

            ObjectSet.DeleteObject(entity);
        }

        #endregion
    }
}
