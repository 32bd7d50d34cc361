/*
 * Tests the authorization client against an AuthorizationService hosted in-process over an
 * in-memory database. openServer migrates the database, hosts the service at the fixed root and
 * points the client's authorization root at it, and each test then drives ClientInfoMgr through
 * that channel. ClientInfoMgr and the root URIs are static, so state set by one test can still be
 * there in the next. The second test deletes the ClientInfo file under LocalDataPath before it
 * starts.
 */
using AuthorizationServer;
using FreeSql;
using Selnevio.Common.Api.Client;
using Selnevio.Common.Resources;
using Selnevio.SystemAuthorization.Api;
using Selnevio.SystemAuthorization.Client;
using Selnevio.SystemAuthorization.Entities;
using Selnevio.SystemAuthorization.Entities.Migrate;
using System.IO;
using System.ServiceModel;
using Xunit;

namespace Tests
{
    public class AuthorizationTests
    {
        private const string root = "http://localhost:9003";

        private static ServiceHost openServer(IFreeSql db)
        {
            // Migration seeds the Test company and its service addresses at localhost:9003, the
            // same root as here, and the assertions on the trial code and on SaleService's root
            // depend on that seed.
            MigrateSystemAuthorization.Migrate(db);
            var host = new ServiceHost(new AuthorizationService(db, root));
            host.AddServiceEndpoint(typeof(IAuthorization), new BasicHttpBinding(), ServiceChannelEx.GetAddress<IAuthorization>(root));
            host.Open();
            ServiceChannelEx.SetRootUri(ServiceType.授权, root);
            return host;
        }

        [Fact]
        public void ClientTakesTrialCodeRecordsDeviceAndFindsItAgain()
        {
            IFreeSql db = new InMemoryFreeSql();
            using (openServer(db))
            {
                Assert.True(ClientInfoMgr.ChangeAuthToTest());
                Assert.Equal("Test", ClientInfoMgr.AuthCode);
                // Only the authorization root was set by openServer, so the SaleService root must
                // have been received along with the trial code.
                Assert.Equal(root, ServiceChannelEx.GetRootUri(ServiceType.SaleService));
                Assert.Equal(root + "/regist", ClientInfoMgr.GetRegistUrl());

                // The upload must leave exactly one AppClientAuthInfo row, holding this account,
                // in the server's database.
                ClientInfoMgr.UpLoadUserInfo("tester");
                var auth = Assert.Single(db.Select<AppClientAuthInfo>().ToList());
                Assert.Equal("tester", auth.LoginAccount);
                Assert.True(ClientInfoMgr.InitClient());
                Assert.Equal("Test", ClientInfoMgr.AuthCode);
            }
        }

        [Fact]
        public void StartWithoutAddressesFailsAndTrialCodeOutlivesOfflineStart()
        {
            File.Delete(Path.Combine(EnvironmentPath.LocalDataPath, "ClientInfo"));
            using (openServer(new InMemoryFreeSql()))
            {
                // With no saved client info, the start fails even though the server is listening.
                Assert.False(ClientInfoMgr.InitClient());
                Assert.True(ClientInfoMgr.ChangeAuthToTest());
            }
            // The host is disposed by now, so this start succeeds offline, and the trial code from
            // the ChangeAuthToTest call above is still in place.
            Assert.True(ClientInfoMgr.InitClient());
            Assert.Equal("Test", ClientInfoMgr.AuthCode);
        }

        [Fact]
        public void RootUriMustBeSetBeforeUse()
        {
            // A root made only of whitespace counts as not set, so reading it throws.
            ServiceChannelEx.SetRootUri(ServiceType.ProductService, " ");
            Assert.Throws<RootUriNotSetException>(() => ServiceChannelEx.GetRootUri(ServiceType.ProductService));
        }
    }
}
