namespace Valvidor.Domain.Service
{
    /// <summary>
    /// Marker shared by the single- and multi-entity service contracts.
    /// </summary>
    public interface IDomainServiceBase
    {
    }
}
