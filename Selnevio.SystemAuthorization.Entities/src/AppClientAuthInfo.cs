/*
 * Records the company and login account last used by a device, keyed on the device id and client
 * type together.
 */
using FreeSql.DataAnnotations;
using System;

namespace Selnevio.SystemAuthorization.Entities
{
    /// <summary>
    /// App客户端的认证信息
    /// </summary>
    public class AppClientAuthInfo
    {
        [Column(IsPrimary = true)]
        public string DeviceId { get; set; }
        [Column(IsPrimary = true)]
        public ClientType ClientType { get; set; }
        public int CompanyId { get; set; }
        public string LoginAccount { get; set; }
        public DateTime LastLoginTime { get; set; }
    }
}
