/*
 * Adds staging of inserts, updates and deletes to the read-only repository contract; nothing here
 * saves.
 */
namespace Valvidor.Domain.Repository
{
    public interface IRepository<T> : IReadonlyRepository<T> where T : class
    {
        void Add(T entity);
        void Attach(T entity, params string[] properties);
        void Delete(T entity);
    }
}
