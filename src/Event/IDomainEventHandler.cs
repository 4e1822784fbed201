/*
 * Contract for handling one kind of domain event, passed as the argument.
 */
namespace Valvidor.Domain.Event
{
    public interface IDomainEventHandler<T> where T : IDomainEvent
    {
        void Handle(T args);
    }
}
