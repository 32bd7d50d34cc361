/*
 * Checks that MigrateSystemAuthorization seeds two client types, their service types and a Test
 * company with service records. It also checks that name lookups for enum values fall back to text
 * built from the value.
 */
using FreeSql;
using Selnevio.Common.Api.Client;
using Selnevio.SystemAuthorization.Entities;
using Selnevio.SystemAuthorization.Entities.Migrate;
using System.Linq;
using Xunit;

namespace Tests
{
    public class MigrateTests
    {
        [Fact]
        public void MigrateSeedsOnceAndLinksTestCompanyToEveryService()
        {
            IFreeSql db = new InMemoryFreeSql();
            MigrateSystemAuthorization.Migrate(db);
            // A second run of the migration must add nothing, so every count below is that of a
            // single seeding.
            MigrateSystemAuthorization.Migrate(db);

            Assert.Equal(new[] { ClientType.WinForm, ClientType.App }, AppClient.GetAll(db).Select(o => o.ClientType).OrderBy(o => o).ToArray());
            Assert.Equal("App客户端", AppClient.GetAll(db).Single(o => o.ClientType == ClientType.App).Name);
            Assert.Equal(6, AppService.GetAll(db).Count);
            Assert.Equal(new[] { ServiceType.Common, ServiceType.SaleService, ServiceType.ProductService }, ClientType.App.GetAllServiceTypes(db).OrderBy(o => o).ToArray());
            Assert.Equal(new[] { ServiceType.SaleService, ServiceType.ProductService, ServiceType.AuthService }, ClientType.WinForm.GetAllServiceTypes(db).OrderBy(o => o).ToArray());

            var company = Assert.Single(db.Select<CompanyBaseInfo>().ToList());
            Assert.Equal("Test", company.AuthCode);
            var services = db.Select<CompanyServiceInfo>().ToList();
            // There are as many CompanyServiceInfo rows as AppService rows, six, and each is
            // enabled and points at the local root that the authorization tests host.
            Assert.Equal(6, services.Count);
            Assert.All(services, o => Assert.True(o.CompanyId == company.Id && o.Enable && o.RootUri == "http://localhost:9003"));
        }

        [Fact]
        public void NamesFallBackToEnumValueText()
        {
            // A ClientType with no known name gives a fixed prefix followed by its number, here 9,
            // while a known ServiceType gives its stored name.
            Assert.Equal("未知客户端9", ((ClientType)9).ClientName());
            Assert.Equal("更新服务", ServiceType.Update.ServiceName());
        }
    }
}
