/*
 * Hands a domain event to each handler the static factory returns for it, in that order; the
 * factory must be assigned before Raise runs.
 */
using System.Linq;
using Valvidor.Domain.Event;

namespace Valvidor.Domain
{
    public static class DomainEventManager 
    {
        public static IDomainEventHandlerFactory DomainEventHandlerFactory
        {
            get;
            set;
        }
        public static void Raise<T>(T domainEvent) where T : IDomainEvent
        {
            DomainEventHandlerFactory.GetDomainEventHandlersFor(domainEvent).ToList().ForEach(h => h.Handle(domainEvent));
        }

    }
}
