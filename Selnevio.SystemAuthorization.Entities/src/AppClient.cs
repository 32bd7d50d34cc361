/*
 * Maps each client type to a stored display name, and loads every stored client row through the
 * given FreeSql instance.
 */
using FreeSql.DataAnnotations;
using Selnevio.Common.Api.Client;
using System.Collections.Generic;

namespace Selnevio.SystemAuthorization.Entities
{
    public class AppClient
    {
        [Column(IsPrimary = true)]
        public ClientType ClientType { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Reads the whole table with no filter or ordering, so an empty table gives an empty list.
        /// </summary>
        public static List<AppClient> GetAll(IFreeSql freeSql)
        {
            return freeSql.Select<AppClient>().ToList();
        }
    }
}
