namespace Valvidor.Domain
{
    /// <summary>
    /// Interface for Dapper enity base
    /// </summary>
    public interface IBaseRecord<T>
    {
        /// <summary>
        /// Identifier used as the record's key by the Dapper repositories.
        /// </summary>
        T ID { get; set; }
    }
}
