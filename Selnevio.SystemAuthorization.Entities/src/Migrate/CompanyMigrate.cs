/*
 * Seeds one test company when no company exists yet, giving it an enabled entry for every stored
 * service type. It reads the services written by the app migration, so that migration must run
 * first.
 */
using Selnevio.Common.Api.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selnevio.SystemAuthorization.Entities.Migrate
{
    class CompanyMigrate
    {
        public static void Migrate(IFreeSql freeSql)
        {
            var firstItem = freeSql.Select<CompanyBaseInfo>().ToOne();
            // Any existing company skips the whole seed, so it runs only on an empty company
            // table.
            if (firstItem == null)
            {
                var allServices = freeSql.Select<AppService>().ToList();
                var testServices = new List<CompanyServiceInfo>();
                foreach (var item in allServices)
                {
                    testServices.Add(new CompanyServiceInfo()
                    {
                        Enable = true,
                        ServiceType = item.ServiceType,
                        RootUri = "http://localhost:9003"
                    });
                }
                // The transaction makes the company row and its service rows commit together or
                // not at all.
                freeSql.Transaction(() =>
                {
                    // ExecuteInserted returns the inserted row, so its database-generated Id is
                    // available for the service rows.
                    var first = freeSql.Insert(new CompanyBaseInfo()
                    {
                        Name = "测试",
                        AuthCode = "Test",
                        TelNum = "028"
                    }).ExecuteInserted().First();
                    foreach (var item in testServices)
                    {
                        // The service rows are built before the company exists, so they can only
                        // take its Id here.
                        item.CompanyId = first.Id;
                    }
                    var r = freeSql.Insert(testServices).ExecuteAffrows();
                    Console.WriteLine($"CompanyMigrate : {r}");
                });
            }
        }
    }
}
