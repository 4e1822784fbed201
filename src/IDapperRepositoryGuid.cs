/*
 * Contract for records keyed by a Guid ID, declaring the same ten members and the same constraint
 * as IDapperRepository. Add returns an item, Remove and Update return an int, and lookups go by
 * id, parameter object or query.
 */
using System;
using System.Collections.Generic;

namespace Valvidor.Domain
{
    public interface IDapperRepositoryGuid<T> where T : IBaseRecord<Guid>
    {
        T Add(T item);
        T Add(T item, string[] columns);
        int Remove(T item);
        int Remove(Guid id);
        int Update(T item);
        int Update(T item, string[] columns);
        T FindByID(Guid id);
        IEnumerable<T> Find(object param);
        IEnumerable<T> Find(string query, object param);
        IEnumerable<T> FindAll();
    }
}
