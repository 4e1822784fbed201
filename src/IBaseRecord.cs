namespace Valvidor.Domain
{
    /// <summary>
    /// Interface for Dapper entity base
    /// </summary>
    public interface IBaseRecord<T>
    {
        /// <summary>
        /// Identifier used as the record's key by the Dapper repositories.
        /// </summary>
        T ID { get; set; }
    }
}
