namespace Valvidor.Domain.Repository
{
    /// <summary>
    /// Marker shared by every repository; DomainServiceBase registers repositories through it.
    /// </summary>
    public interface IRepositoryBase
    {
    }
}
