namespace Valvidor.Domain.Event
{
    /// <summary>
    /// Marker for the events that DomainEventManager raises.
    /// </summary>
    public interface IDomainEvent
    {
    }
}
