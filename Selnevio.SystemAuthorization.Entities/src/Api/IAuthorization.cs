using Selnevio.SystemAuthorization.Entities;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Selnevio.SystemAuthorization.Api
{
    /// <summary>
    /// 授权服务. Addresses are dictionaries of ServiceType (as int) to RootUri.
    /// </summary>
    [ServiceContract]
    public interface IAuthorization : IDisposable
    {
        /// <summary>
        /// The company this device was last recorded against, with its services; null when unknown.
        /// </summary>
        [OperationContract]
        CompanyBaseInfo GetAppClientAuthInfo(string deviceId, ClientType clientType);
        /// <summary>
        /// The trial code and its addresses.
        /// </summary>
        [OperationContract]
        KeyValuePair<string, Dictionary<int, string>> VerifyAuthTest(ClientType clientType);
        /// <summary>
        /// The addresses of the enabled services of the company with this code; empty when none.
        /// </summary>
        [OperationContract]
        Dictionary<int, string> VerifyAuthCode(string authCode, ClientType clientType);
        [OperationContract]
        string GetRegistUrl();
        [OperationContract]
        void SetAppClientAuthInfo(string deviceId, string authCode, string loginAccount, ClientType clientType);
    }
}
