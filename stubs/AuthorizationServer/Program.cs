/*
 * Stand-in for the authorization server: hosts IAuthorization over BasicHttpBinding at the root
 * given on the command line (default http://localhost:9003), on the 009 entities kept in the
 * in-memory FreeSql stand-in and seeded by MigrateSystemAuthorization.Migrate at start. Every
 * answer is computed from that data.
 */
using FreeSql;
using Selnevio.Common.Api.Client;
using Selnevio.SystemAuthorization.Api;
using Selnevio.SystemAuthorization.Entities;
using Selnevio.SystemAuthorization.Entities.Migrate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace AuthorizationServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class AuthorizationService : IAuthorization
    {
        /// <summary>
        /// The code CompanyMigrate gives the seeded test company.
        /// </summary>
        public const string TestAuthCode = "Test";
        private readonly IFreeSql db;
        private readonly string rootUri;

        public AuthorizationService(IFreeSql db, string rootUri)
        {
            this.db = db;
            this.rootUri = rootUri;
        }

        private CompanyBaseInfo company(string authCode) => db.Select<CompanyBaseInfo>().Where(o => o.AuthCode == authCode).ToOne();
        private List<CompanyServiceInfo> enabledServices(int companyId) => db.Select<CompanyServiceInfo>().Where(o => o.CompanyId == companyId && o.Enable).ToList();

        public Dictionary<int, string> VerifyAuthCode(string authCode, ClientType clientType)
        {
            var found = company(authCode);
            if (found == null) return new Dictionary<int, string>();
            return enabledServices(found.Id).ToDictionary(o => (int)o.ServiceType, o => o.RootUri);
        }

        public KeyValuePair<string, Dictionary<int, string>> VerifyAuthTest(ClientType clientType)
        {
            return new KeyValuePair<string, Dictionary<int, string>>(TestAuthCode, VerifyAuthCode(TestAuthCode, clientType));
        }

        public string GetRegistUrl() => rootUri.TrimEnd('/') + "/regist";

        public void SetAppClientAuthInfo(string deviceId, string authCode, string loginAccount, ClientType clientType)
        {
            var found = company(authCode) ?? throw new FaultException("认证码无效：" + authCode);
            db.InsertOrUpdate<AppClientAuthInfo>().SetSource(new AppClientAuthInfo
            {
                DeviceId = deviceId,
                ClientType = clientType,
                CompanyId = found.Id,
                LoginAccount = loginAccount,
                LastLoginTime = DateTime.Now
            }).ExecuteAffrows();
        }

        public CompanyBaseInfo GetAppClientAuthInfo(string deviceId, ClientType clientType)
        {
            var auth = db.Select<AppClientAuthInfo>().Where(o => o.DeviceId == deviceId && o.ClientType == clientType).ToOne();
            if (auth == null) return null;
            var found = db.Select<CompanyBaseInfo>().Where(o => o.Id == auth.CompanyId).ToOne();
            if (found != null) found.CompanyServices = enabledServices(found.Id);
            return found;
        }

        public void Dispose() { }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var rootUri = args.FirstOrDefault() ?? "http://localhost:9003";
            IFreeSql db = new InMemoryFreeSql();
            MigrateSystemAuthorization.Migrate(db);
            using (var host = new ServiceHost(new AuthorizationService(db, rootUri)))
            {
                host.AddServiceEndpoint(typeof(IAuthorization), new BasicHttpBinding(), ServiceChannelEx.GetAddress<IAuthorization>(rootUri));
                host.Open();
                Console.WriteLine("Authorization server at " + ServiceChannelEx.GetAddress<IAuthorization>(rootUri));
                new ManualResetEvent(false).WaitOne();
            }
        }
    }
}
