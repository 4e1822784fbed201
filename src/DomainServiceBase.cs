/*
 * Two base classes for service objects that pass entity operations to repositories and commit them
 * through a UnitOfWorkBase. The generic class wraps one IRepository<T>. The non-generic class
 * takes an array of repositories, uses reflection at construction to index them by entity type,
 * and looks one up on each generic call. In both, Add, AddMany, Remove and RemoveMany stage
 * changes and then call SaveChanges, so each call commits at once and returns the unit of work's
 * count. Attach only stages changes and needs a later SaveChanges. A save only picks up staged
 * changes when the repositories were built on the same UnitOfWorkBase given here.
 */
using System;
using System.Linq;
using Valvidor.Domain.Service;
using Valvidor.Domain.Repository;
using System.Collections.Generic;

namespace Valvidor.Domain
{
    public abstract class DomainServiceBase<T> : IDomainService<T> where T : class
    {
        /// <summary>
        /// Set once by the constructor; every data call goes through it.
        /// </summary>
        protected IRepository<T> Repository { get; set; }
        protected UnitOfWorkBase UnitOfWork { get; set; }

        protected DomainServiceBase(IRepository<T> repository, UnitOfWorkBase unitOfWorkbase)
        {
            Repository = repository;
            UnitOfWork = unitOfWorkbase;
        }

        #region IDomainService<T> Members

        public IQueryable<T> Fetch()
        {
            return Repository.Fetch();
        }

        public void Attach(T entity, params string[] properties)
        {
            Repository.Attach(entity, properties);
        }

        /// <summary>
        /// A null entity returns 0 and skips both the repository and the save; otherwise the result
        /// is whatever UnitOfWork.SaveChanges reports.
        /// </summary>
        public int Add(T entity)
        {
            if (entity == null) return 0;
            Repository.Add(entity);
            return this.SaveChanges();
        }

        /// <summary>
        /// All items are staged first and then committed by a single save, so the returned count
        /// covers the whole batch plus anything else pending in the shared context.
        /// </summary>
        public int AddMany(IEnumerable<T> entities)
        {
            foreach (T item in entities)
            {
                Repository.Add(item);
            }
            return this.SaveChanges();
        }

        public int Remove(object id)
        {
            var existing = Repository.FindByID(id);

            // existing has type T, so this picks the Remove(T) overload; an id that finds nothing
            // gives null there and returns 0 without saving.
            return this.Remove(existing);
        }

        public int Remove(T entity)
        {
            if (entity == null) return 0;
            Repository.Delete(entity);
            return this.SaveChanges();
        }

        /// <summary>
        /// Every id is looked up and deleted before the one save at the end.
        /// </summary>
        public int RemoveMany(IEnumerable<object> ids)
        {
            foreach (var id in ids)
            {
                var model = Repository.FindByID(id);
                Repository.Delete(model);
            }
            return this.SaveChanges();
        }

        public T GetByID(object id)
        {
            return Repository.FindByID(id);
        }

        public IEnumerable<T> GetAll()
        {
            return Repository.FindAll();
        }

        /// <summary>
        /// Also commits any pending changes staged directly on the repositories, because they share
        /// the unit of work's context.
        /// </summary>
        public int SaveChanges()
        {
            return UnitOfWork.SaveChanges();
        }
        #endregion
    }

    public abstract class DomainServiceBase : IDomainService
    {
        #region Declaration

        protected UnitOfWorkBase UnitOfWork { get; set; }

        /// <summary>
        /// Maps an entity type to its repository, for example typeof(Order) to a
        /// RepositoryBase&lt;Order&gt;; filled only by the constructor.
        /// </summary>
        private readonly Dictionary<Type, IRepositoryBase> _repositories = new Dictionary<Type, IRepositoryBase>();

        #endregion

        #region Private Method

        protected DomainServiceBase(IRepositoryBase[] repositories, UnitOfWorkBase unitOfWorkbase)
        {
            RegisterRepositories(repositories);
            UnitOfWork = unitOfWorkbase;
        }

        private void RegisterRepository(IRepositoryBase repository)
        {
            var repoType = repository.GetType();
            var derivedInterfaces = repoType.GetInterfaces();
            // A RepositoryBase<Order> implements both IRepository<Order> and
            // IReadonlyRepository<Order>, which are generic and derive from IRepositoryBase.
            // Whichever of them comes first, its type argument is Order, so the key does not
            // depend on interface order.
            var baseInterface =
                derivedInterfaces.FirstOrDefault(x => x.IsGenericType && x.GetInterfaces().Contains(typeof(IRepositoryBase)));
            // Thrown when the repository implements no generic interface derived from
            // IRepositoryBase, because no entity type can be read from it.
            if (baseInterface == null) throw new Exception("Repository must be a generic type");

            var genericParameterType = baseInterface.GetGenericArguments().First();
            // Dictionary.Add throws if a second repository for the same entity type is passed in,
            // so each entity type can have only one repository.
            _repositories.Add(genericParameterType, repository);

        }

        private void RegisterRepositories(params IRepositoryBase[] repositories)
        {
            foreach (var repository in repositories)
            {
                RegisterRepository(repository);
            }
        }

        private IRepositoryBase CheckAndGetRepository(Type type)
        {
            // Thrown for any entity type that had no repository in the constructor's array.
            if (!_repositories.ContainsKey(type)) throw new Exception($"Repository with type \"{type.Name}\" is not registered");
            return _repositories[type];
        }

        #endregion

        #region IDomainService Members
        public IReadonlyRepository<T> GetReadonlyRepository<T>() where T : class
        {
            var repo = CheckAndGetRepository(typeof(T));
            // The as-cast gives null instead of throwing when the registered object does not
            // implement this interface.
            return repo as IReadonlyRepository<T>;
        }

        public IRepository<T> GetRepository<T>() where T : class
        {
            var repo = CheckAndGetRepository(typeof(T));
            // Returns null when the registered repository implements only IReadonlyRepository<T>.
            return repo as IRepository<T>;
        }

        public IQueryable<T> Fetch<T>() where T : class
        {
            var repository = GetReadonlyRepository<T>();
            return repository.Fetch();
        }

        public void Attach<T>(T entity, params string[] properties) where T : class
        {
            var repository = GetRepository<T>();
            repository.Attach(entity, properties);
        }

        public int Add<T>(T entity) where T : class
        {
            var repository = GetRepository<T>();
            repository.Add(entity);
            return this.SaveChanges();
        }

        public int AddMany<T>(IEnumerable<T> entities) where T : class
        {
            var repository = GetRepository<T>();
            foreach (T item in entities)
            {
                repository.Add(item);
            }
            return this.SaveChanges();
        }

        public int Remove<T>(object id) where T : class
        {
            var repository = GetRepository<T>();
            var existing = repository.FindByID(id);

            // existing is typed T, so this resolves to Remove<T>(T) and a missing id yields 0.
            return this.Remove(existing);
        }

        public int Remove<T>(T entity) where T : class
        {
            if (entity == null) return 0;
            var repository = GetRepository<T>();
            repository.Delete(entity);
            return this.SaveChanges();
        }

        public int RemoveMany<T>(IEnumerable<object> ids) where T : class
        {
            var repository = GetRepository<T>();
            foreach (var id in ids)
            {
                var model = repository.FindByID(id);
                repository.Delete(model);
            }
            return this.SaveChanges();
        }

        public T GetByID<T>(object id) where T : class
        {
            var repository = GetRepository<T>();
            return repository.FindByID(id);
        }

        public IEnumerable<T> GetAll<T>() where T : class
        {
            // Reads need only the read-only interface, so this works for repositories registered
            // without write methods.
            var repository = GetReadonlyRepository<T>();
            return repository.FindAll();
        }

        public int SaveChanges()
        {
            return UnitOfWork.SaveChanges();
        }

        #endregion
    }
}
