/*
 * Links a client type to a service it offers, with a unique index keeping each client–service pair
 * to one row.
 */
using FreeSql.DataAnnotations;
using Selnevio.Common.Api.Client;

namespace Selnevio.SystemAuthorization.Entities
{
    /// <summary>
    /// 客户端拥有的服务
    /// </summary>
    [Index("index_ClientService_un", "ClientType,ServiceType", true)]
    public class ClientService
    {
        public ClientType ClientType { get; set; }
        public ServiceType ServiceType { get; set; }
    }
}
