/*
 * Seeds reference data idempotently: each step reads what is already stored, compares it with what
 * the code expects and inserts only the missing rows. Client and service rows come from the enum
 * members, named by their extension methods, while client–service pairs come from a fixed list. A
 * step that finds nothing missing writes nothing, so running it again on a seeded database changes
 * nothing.
 */
using Selnevio.Common.Api.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnevio.SystemAuthorization.Entities.Migrate
{
    class AppMigrate
    {
        /// <summary>
        /// 迁移
        /// </summary>
        public static void Migrate(IFreeSql freeSql)
        {
            // The steps run in this order, clients, then services, then the pairs that combine the
            // two.
            MigrateClient(freeSql);
            MigrateService(freeSql);
            MigrateClientService(freeSql);
        }
        /// <summary>
        /// 迁移客户端类型
        /// </summary>
        /// <param name="freeSql"></param>
        static void MigrateClient(IFreeSql freeSql)
        {
            // The client types already stored.
            var existClients = freeSql.Select<AppClient>().ToList(o => o.ClientType);
            // Enum members with value zero are skipped; ClientType has no such member, so both
            // WinForm and App qualify.
            var enumClients = Enum.GetValues(typeof(ClientType)).Cast<ClientType>().Where(o => (int)o != 0);
            // Except keeps only types not already stored, e.g. stored {WinForm} against enum
            // {WinForm, App} leaves {App}.
            var newClients = enumClients.Except(existClients).ToArray();
            if (newClients.Length > 0)
            {
                var newClientRows = newClients.Select(o => new AppClient()
                {
                    ClientType = o,
                    Name = o.ClientName()
                }).ToArray();
                // ExecuteAffrows returns the number of rows written, which is logged.
                var r = freeSql.Insert(newClientRows).ExecuteAffrows();
                Console.WriteLine($"MigrateCleint : {r}");
            }
        }
        /// <summary>
        /// 迁移服务
        /// </summary>
        /// <param name="freeSql"></param>
        static void MigrateService(IFreeSql freeSql)
        {
            var existServices = freeSql.Select<AppService>().ToList(o => o.ServiceType);
            var enumServices = Enum.GetValues(typeof(ServiceType)).Cast<ServiceType>().Where(o => (int)o != 0);
            var newServices = enumServices.Except(existServices).ToArray();
            if (newServices.Length > 0)
            {
                var newServiceRows = newServices.Select(o => new AppService()
                {
                    ServiceType = o,
                    Name = o.ServiceName()
                }).ToArray();
                var r = freeSql.Insert(newServiceRows).ExecuteAffrows();
                Console.WriteLine($"MigrateService : {r}");
            }
        }
        /// <summary>
        /// 迁移客户端服务的种类
        /// </summary>
        /// <param name="freeSql"></param>
        static void MigrateClientService(IFreeSql freeSql)
        {
            //所有应该有的ClientService
            var allClientServices = new List<ClientService>()
            {
                new ClientService(){ClientType=ClientType.App,ServiceType=ServiceType.Common},
                new ClientService(){ClientType=ClientType.App,ServiceType=ServiceType.SaleService},
                new ClientService(){ClientType=ClientType.App,ServiceType=ServiceType.ProductService},
                new ClientService(){ClientType=ClientType.WinForm,ServiceType=ServiceType.AuthService},
                new ClientService(){ClientType=ClientType.WinForm,ServiceType=ServiceType.SaleService},
                new ClientService(){ClientType=ClientType.WinForm,ServiceType=ServiceType.ProductService},
            };
            //数据库中存在的
            var existClientServices = freeSql.Select<ClientService>().ToList();
            // ClientService does not override equality itself, so the comparer decides when a
            // stored pair matches one in the list; without it every listed pair would count as
            // new.
            var newClientServices = allClientServices.Except(existClientServices, new ClientServiceComparer()).ToArray();
            if (newClientServices.Length > 0)
            {
                var r = freeSql.Insert(newClientServices).ExecuteAffrows();
                Console.WriteLine($"MigrateClientService : {r}");
            }
        }
        class ClientServiceComparer : IEqualityComparer<ClientService>
        {
            public bool Equals(ClientService x, ClientService y)
            {
                if (x == null && y == null)
                    return true;
                if (x == null || y == null)
                    return false;
                return x.ClientType == y.ClientType && x.ServiceType == y.ServiceType;
            }

            public int GetHashCode(ClientService obj)
            {
                // Packs the service type into the upper 16 bits and the client type into the
                // lower, e.g. a service value of 3 with App (2) gives (3 << 16) | 2 = 196610.
                return ((int)obj.ServiceType) << 16 | ((int)obj.ClientType);
            }
        }
    }
}
