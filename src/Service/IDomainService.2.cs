using System.Collections.Generic;
using System.Linq;

namespace Valvidor.Domain.Service
{
    /// <summary>
    /// Single-entity service; write methods save immediately and return the number of entries
    /// written.
    /// </summary>
    public interface IDomainService<T> : IDomainServiceBase where T : class
    {
        IQueryable<T> Fetch();

        void Attach(T entity, params string[] properties);

        int Add(T Entity);
        int AddMany(IEnumerable<T> entities);
        /// <summary>
        /// Removing an id with no match saves nothing and returns zero.
        /// </summary>
        int Remove(object id);
        int Remove(T entity);
        int RemoveMany(IEnumerable<object> ids);

        int SaveChanges();
        T GetByID(object id);
        IEnumerable<T> GetAll();
    }
}
