/*
 * Two service contracts with the same operations. IDomainService takes the entity type as a type
 * parameter on each method, so one service can serve many entity types. IDomainService<T> fixes a
 * single entity type for the whole service. In both, Add, AddMany, Remove, RemoveMany and
 * SaveChanges return an int.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valvidor.Domain.Service
{
    public interface IDomainService : IDomainServiceBase
    {
        IQueryable<T> Fetch<T>() where T : class;

        void Attach<T>(T entity, params string[] properties) where T : class;

        int Add<T>(T entity) where T : class;
        int AddMany<T>(IEnumerable<T> entities) where T : class;
        int Remove<T>(object id) where T : class;
        int Remove<T>(T entity) where T : class;
        int RemoveMany<T>(IEnumerable<object> ids) where T : class;

        int SaveChanges();

        T GetByID<T>(object id) where T : class;
        IEnumerable<T> GetAll<T>() where T : class;
    }

    /// <summary>
    /// Single-entity form; implemented by the generic DomainServiceBase&lt;T&gt;.
    /// </summary>
    public interface IDomainService<T> : IDomainServiceBase where T : class
    {
        IQueryable<T> Fetch();

        void Attach(T entity, params string[] properties);

        int Add(T entity);
        int AddMany(IEnumerable<T> entities);
        int Remove(object id);
        int Remove(T entity);
        int RemoveMany(IEnumerable<object> ids);

        int SaveChanges();
        T GetByID(object id);
        IEnumerable<T> GetAll();
    }
}
