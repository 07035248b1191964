using System.Data;

namespace ZenviRel.Core.Interfaces
{
    public interface IDbConnectionFactory
    {
        /// <summary>Nueva conexión ya abierta; quien la pide la libera.</summary>
        IDbConnection CreateOpenConnection();
    }
}
