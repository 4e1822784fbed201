/*
 * Query contract for one entity type. It offers key lookup, a composable IQueryable, and filtered
 * lists and counts, each in a synchronous and an asynchronous form.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Valvidor.Domain.Repository
{
    public interface IReadonlyRepository<T> : IRepositoryBase where T : class
    {
        T FindByID(object value);
        IQueryable<T> Fetch();
        IEnumerable<T> FindAll();
        /// <summary>
        /// Async members return completed results instead of deferred queries.
        /// </summary>
        Task<IEnumerable<T>> FindAllAsync();
        IEnumerable<T> Find(Expression<System.Func<T, bool>> expression);
        Task<IEnumerable<T>> FindAsync(Expression<System.Func<T, bool>> expression);
        int CountAll();
        Task<int> CountAllAsync();
        int Count(Expression<System.Func<T, bool>> expression);
        Task<int> CountAsync(Expression<System.Func<T, bool>> expression);
    }
}
