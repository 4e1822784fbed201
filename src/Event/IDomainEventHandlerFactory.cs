/*
 * Contract for getting the handlers that apply to a given domain event.
 */
using System.Collections.Generic;

namespace Valvidor.Domain.Event
{
    public interface IDomainEventHandlerFactory
    {
        IEnumerable<IDomainEventHandler<T>> GetDomainEventHandlersFor<T>(T domainEvent) where T : IDomainEvent;
    }
}
