/*
 * Gives a display name for each client type, and reads from the client–service link table which
 * service types a client offers.
 */
using Selnevio.Common.Api.Client;

namespace Selnevio.SystemAuthorization.Entities
{
    /// <summary>
    /// 客户端类型 拓展
    /// </summary>
    public static class ClientTypeEx
    {
        /// <summary>
        /// 获取服务的名称
        /// </summary>
        /// <param name="clientType"></param>
        /// <returns></returns>
        public static string ClientName(this ClientType clientType)
        {
            switch (clientType)
            {
                case ClientType.WinForm:
                    return "WinForm客户端";
                case ClientType.App:
                    return "App客户端";
                default:
                    // Values outside the enum members still get a name, with their text appended,
                    // so a new enum member left out of this switch falls here.
                    return "未知客户端" + clientType.ToString();
            }
        }
        public static System.Collections.Generic.List<ServiceType> GetAllServiceTypes(this ClientType clientType, IFreeSql freeSql)
        {
            // Projects only the ServiceType column of the matching rows, so a client with no links
            // gives an empty list.
            return freeSql.Select<ClientService>().Where(o => o.ClientType == clientType).ToList(o => o.ServiceType);
        }
    }
}
