/*
 * Maps each service type to a stored display name, keyed on the type, and loads every stored
 * service row through FreeSql.
 */
using FreeSql.DataAnnotations;
using Selnevio.Common.Api.Client;
using System.Collections.Generic;

namespace Selnevio.SystemAuthorization.Entities
{
    /// <summary>
    /// 服务
    /// </summary>
    public class AppService
    {
        [Column(IsPrimary = true)]
        public ServiceType ServiceType { get; set; }
        /// <summary>
        /// 服务的名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Reads the whole table unfiltered, so the list is empty until the migration has seeded
        /// rows.
        /// </summary>
        public static List<AppService> GetAll(IFreeSql freeSql)
        {
            return freeSql.Select<AppService>().ToList();
        }
    }
}
