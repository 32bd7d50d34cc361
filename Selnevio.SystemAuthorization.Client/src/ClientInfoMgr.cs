/*
 * Keeps the client's service addresses and authorization code in step with the authorization
 * service. Records are read and written through a fresh handle on an encrypted LiteDB file for
 * every call, with a record's Id fixed to its ClientInfoType value. InitClient, ChangeAuthCode and
 * ChangeAuthToTest each build or fetch a ClientInfo, check that it has an auth code and at least
 * one root address, save it with UpdateOrAdd and then apply it with setRootUri.
 * getAndVerifyAuthCode is the shared verifier: it shows an error box on failure and returns null
 * for any failed or empty result.
 */
using Selnevio.Common.Api.Client;
using Selnevio.Common.Basics.Compute;
using Selnevio.Common.Resources;
using Selnevio.SystemAuthorization.Api;
using Selnevio.SystemAuthorization.Client.Entities;
using Selnevio.SystemAuthorization.Entities;
using LiteDB;
using LogEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Windows.Forms;

namespace Selnevio.SystemAuthorization.Client
{
    /// <summary>
    /// Keeps the client's authorization state: one local record per ClientInfoType in an encrypted
    /// LiteDB file, plus the service root addresses applied from it.
    /// </summary>
    public class ClientInfoMgr
    {
        /// <summary>
        /// 公有认证码
        /// </summary>
        public const string PublicAuthCode = "public";
        /// <summary>
        /// 测试认证码
        /// </summary>
        public const string TestAuthCode = "试用";
        /// <summary>
        /// Each read opens a new LiteDatabase on the same file and creates the data directory first
        /// if needed, so every caller owns the handle it gets and must dispose it.
        /// </summary>
        private static LiteDatabase LiteDb
        {
            get
            {
                var dir = EnvironmentPath.LocalDataPath;
                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
                var strCon = new ConnectionString()//连接字符串
                {
                    Filename = System.IO.Path.Combine(dir, "ClientInfo"),
                    Password = "<LITEDB_PASSWORD>"
                };
                return new LiteDatabase(strCon);
            }
        }
        /// <summary>
        /// Set only by setRootUri, from the record it applies; it becomes null when no record is
        /// found.
        /// </summary>
        public static string AuthCode { get; private set; }
        /// <summary>
        /// The numeric values are stored as ClientInfo.Id, so each type has at most one record in
        /// the collection.
        /// </summary>
        private enum ClientInfoType
        {
            Normal = 1,
            Test = 100,
        }

        /// <summary>
        /// Returns null when no record with this type's Id exists yet.
        /// </summary>
        private static ClientInfo Get(ClientInfoType clientInfoType = ClientInfoType.Normal)
        {
            ClientInfo rlt = null;
            // LiteDB maps a captured enum to its name, so the id is compared as a plain int.
            int id = (int)clientInfoType;
            using (var _db = LiteDb)
            {
                rlt = _db.GetCollection<ClientInfo>().FindOne(o => o.Id == id);
                _db.Dispose();
            }
            return rlt;
        }

        /// <summary>
        /// Forces the record's Id to the type value and stamps UpdateTime with local time before
        /// writing.
        /// </summary>
        private static void UpdateOrAdd(ClientInfo clientInfo, ClientInfoType clientInfoType = ClientInfoType.Normal)
        {
            int id = (int)clientInfoType;
            clientInfo.Id = id;
            using (var _db = LiteDb)
            {
                var collection = _db.GetCollection<ClientInfo>();
                clientInfo.UpdateTime = DateTime.Now;
                var oldClient = _db.GetCollection<ClientInfo>().FindOne(o => o.Id == id);
                // Insert on first save, Update afterwards, so repeated calls keep a single record
                // per type.
                if (oldClient == null)
                {
                    collection.Insert(clientInfo);
                }
                else
                {
                    collection.Update(clientInfo);
                }
                _db.Dispose();
            }
        }

        #region 私有函数

        /// <summary>
        /// 客户端信息是否异常
        /// </summary>
        /// <param name="rlt"></param>
        /// <returns></returns>
        private static bool NeedAuthorization(ClientInfo rlt)
        {
            // The same test InitClient applies before falling back to the public code.
            if (rlt == null)
                return true;
            if (string.IsNullOrWhiteSpace(rlt.AuthCode) || (rlt.RootUris?.Count ?? 0) == 0)
                return true;

            return false;
        }
        /// <summary>
        /// 初始化客户端，为了解决重复设备登录
        /// </summary>
        public static bool InitClient()
        {
            // The configured authorization server address; it is also kept as BasicsUriRoot to
            // spot a stored record made for another server.
            string str = GenerateTool.ConstConfigMgr.GetConst(GenerateTool.ConstName.授权服务器);
            // Must come before GetApi below, which builds its channel from this root address.
            ServiceChannelEx.SetRootUri(ServiceType.授权, str);

            ClientInfo rlt = null;
            #region 查看服务端设备已授权状态
            try
            {
                var deviceId = getDeviceId();
                var _auth = ServiceChannelEx.GetApi<IAuthorization>(ServiceType.授权);
                using (_auth)
                {
                    // Asks whether this device already has an authorization on the server; it
                    // counts only with a non-blank code and at least one company service.
                    var companyInfo = _auth.GetAppClientAuthInfo(deviceId, ClientType.App);
                    if (!string.IsNullOrWhiteSpace(companyInfo?.AuthCode) && companyInfo?.CompanyServices?.Count > 0)
                    {
                        rlt = new ClientInfo
                        {
                            BasicsUriRoot = str,
                            AuthCode = companyInfo.AuthCode,
                            RootUris = companyInfo.CompanyServices.ToDictionary(o => (int)o.ServiceType, o => o.RootUri)
                        };
                    }
                }
            }
            catch
            {
            }
            #endregion

            if (rlt == null)
            {
                rlt = Get(ClientInfoType.Normal);
                // A stored record made against a different authorization server is discarded, e.g.
                // stored root "A" with configured root "B" gives a fresh record holding only "B".
                if (rlt == null || rlt.BasicsUriRoot != str)
                {
                    rlt = new ClientInfo
                    {
                        BasicsUriRoot = str,
                    };
                }
            }
            // Also taken when a stored record has a code but no addresses; the code is then
            // replaced by the public one.
            if (string.IsNullOrWhiteSpace(rlt?.AuthCode) || (rlt.RootUris?.Count ?? 0) == 0)
            {
                rlt.AuthCode = PublicAuthCode;
                // On failure this shows an error box and returns null, which leads to the false
                // return below.
                rlt.RootUris = getAndVerifyAuthCode(rlt.AuthCode);
            }

            if (string.IsNullOrWhiteSpace(rlt.AuthCode) || rlt.RootUris == null || rlt.RootUris.Count == 0)
                return false;
            else
            {
                // Saved before applying, because setRootUri with no argument reads the record back
                // from the file.
                UpdateOrAdd(rlt);
                return setRootUri();
            }
        }
        private static string getDeviceId()
        {
            // Example: CpuID "C1" and MacAddress "M1" give the device id "C1_M1".
            var computerInfo = ComputerInfo.Instance();
            var deviceId = computerInfo.CpuID + "_" + computerInfo.MacAddress;
            return deviceId;
        }
        /// <summary>
        /// 变更认证码
        /// </summary>
        /// <returns></returns>
        public static bool ChangeAuthCode()
        {
            return ChangeAuthCode(null);
        }
        /// <summary>
        /// Fallback chain: the given record, then the stored one, then a new record for the
        /// configured server; a blank code becomes the public code so the dialog opens with an
        /// empty box.
        /// </summary>
        private static bool ChangeAuthCode(ClientInfo clientInfo)
        {
            if (clientInfo == null)
                clientInfo = Get(ClientInfoType.Normal);
            if (clientInfo == null)
                clientInfo = new ClientInfo { BasicsUriRoot = GenerateTool.ConstConfigMgr.GetConst(GenerateTool.ConstName.授权服务器) };
            if (string.IsNullOrWhiteSpace(clientInfo.AuthCode))
                clientInfo.AuthCode = PublicAuthCode;
            DialogResult dialogResult = DialogResult.None;
            // If the delegate never runs, dialogResult stays None and the method returns false.
            Controls.Ex.Win32Window.TryInvokeThroughMainForm(iwin =>
            {
                dialogResult = new FrmSystemAuthorization(Selnevio.Common.Resources.Pictures.Icon)
                {
                    ClientInfo = clientInfo,
                    VerifyAuthCode = getAndVerifyAuthCode,
                }.ShowDialog(iwin);
            });
            // On OK the dialog has already written the new code and addresses into clientInfo, so
            // this saves that same object.
            if (dialogResult == DialogResult.OK)
            {
                UpdateOrAdd(clientInfo);
                return setRootUri();
            }
            else
                return false;
        }

        private static bool setRootUri(ClientInfo rlt = null)
        {
            if (rlt == null)
                rlt = Get(ClientInfoType.Normal);
            // Updated before the checks, so a missing record also clears the public AuthCode.
            AuthCode = rlt?.AuthCode;
            if (rlt == null || rlt.RootUris == null || rlt.RootUris.Count == 0)
                return false;
            else
            {
                // Existing roots are cleared so only the services in this record keep an address.
                ServiceChannelEx.ClearRootUris();
                foreach (var item in rlt.RootUris)
                {
                    // Dictionary keys are the int values of ServiceType, as built in InitClient.
                    ServiceChannelEx.SetRootUri((ServiceType)item.Key, item.Value);
                }
                return true;
            }
        }
        #endregion
        /// <summary>
        /// 变更认证码到试用认证码
        /// </summary>
        /// <returns></returns>
        public static bool ChangeAuthToTest()
        {
            var _auth = ServiceChannelEx.GetApi<IAuthorization>(ServiceType.授权);

            Dictionary<int, string> rootUris = null;
            string authCode;

            #region 先获取试用证号
            using (_auth)
            {
                try
                {
                    // The server hands out a trial code together with its addresses.
                    var rlt = _auth.VerifyAuthTest(ClientType.App);
                    authCode = rlt.Key;
                    rootUris = rlt.Value;
                }
                catch (Exception err)
                {
                    // If that call fails, the fixed trial code is verified instead; the first
                    // error is logged only when that fallback call returns.
                    authCode = TestAuthCode;
                    try
                    {
                        rootUris = _auth.VerifyAuthCode(authCode, ClientType.App);

                        try { LogMgr.Get().Error(err); } catch (Exception) { }
                    }
                    catch (Exception)
                    {

                    }
                }
                ServiceChannelEx.Close(_auth);
            }
            #endregion
            // Both attempts failing leaves rootUris null, which ends here with false.
            if ((rootUris?.Count ?? 0) == 0)
            {
                return false;
            }
            else
            {
                var rlt = new ClientInfo
                {
                    // Recorded like InitClient's records, so an offline start keeps this one.
                    BasicsUriRoot = GenerateTool.ConstConfigMgr.GetConst(GenerateTool.ConstName.授权服务器),
                    AuthCode = authCode,
                    RootUris = rootUris
                };
                // Saved under the Normal type, so it replaces the record that InitClient and
                // ChangeAuthCode read.
                UpdateOrAdd(rlt);
                return setRootUri();
            }
        }
        /// <summary>
        /// 获取注册地址
        /// </summary>
        /// <returns></returns>
        public static string GetRegistUrl()
        {
            // Returns the service's URL, or null after logging a failure.
            var _auth = ServiceChannelEx.GetApi<IAuthorization>(ServiceType.授权);
            using (_auth)
            {
                try
                {
                    return _auth.GetRegistUrl();
                }
                catch (Exception err)
                {
                    try { LogMgr.Get().Error(err); } catch (Exception) { }
                }
                // Only reached after a failure; the success path returns from inside the using
                // block.
                ServiceChannelEx.Close(_auth);
            }
            return null;
        }
        /// <summary>
        /// Also passed to the dialog as its VerifyAuthCode delegate.
        /// </summary>
        private static Dictionary<int, string> getAndVerifyAuthCode(string authCode)
        {
            var _auth = ServiceChannelEx.GetApi<IAuthorization>(ServiceType.授权);

            Dictionary<int, string> rlt;
            using (_auth)
            {
                try
                {
                    rlt = _auth.VerifyAuthCode(authCode, ClientType.App);
                }
                catch (EndpointNotFoundException err)
                {
                    // An unreachable endpoint gets its own message; every other exception shows
                    // its own text.
                    Controls.Ex.Win32Window.ShowDialog("服务没有启动！", "验证失败");
                    try { LogMgr.Get().Error(err); } catch (Exception) { }
                    return null;
                }
                catch (Exception ex)
                {
                    Controls.Ex.Win32Window.ShowDialog(ex.Message, "验证失败");
                    try { LogMgr.Get().Error(ex); } catch (Exception) { }
                    return null;
                }
                ServiceChannelEx.Close(_auth);
            }
            // An empty result is turned into null, so callers treat "no services" like a failed
            // call.
            if ((rlt?.Count ?? 0) == 0)
            {
                return null;
            }
            else
                return rlt;
        }
        /// <summary>
        /// 上传用户信息
        /// </summary>
        public static void UpLoadUserInfo(string loginAccount)
        {
            var deviceId = getDeviceId();
            var rlt = Get(ClientInfoType.Normal);
            // Without a device id or a stored auth code nothing is sent.
            if (string.IsNullOrWhiteSpace(deviceId) || rlt == null || string.IsNullOrWhiteSpace(rlt.AuthCode))
                return;

            var _auth = ServiceChannelEx.GetApi<IAuthorization>(ServiceType.授权);
            using (_auth)
            {
                // Exceptions from this call are not caught here and reach the caller.
                _auth.SetAppClientAuthInfo(deviceId, rlt.AuthCode, loginAccount, ClientType.App);
            }
        }
    }
}
