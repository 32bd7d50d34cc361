using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Selnevio.SystemAuthorization.Client.Entities
{
    /// <summary>
    /// 客户端信息
    /// </summary>
    internal class ClientInfo
    {
        /// <summary>
        /// ID
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// 数据服务器地址
        /// </summary>
        public string BasicsUriRoot { get; set; }
        /// <summary>
        /// 认证码
        /// </summary>
        public string AuthCode { get; set; }
        /// <summary>
        /// 接口地址
        /// </summary>
        public Dictionary<int, string> RootUris { get; set; }
        /// <summary>
        /// 最后更新时间
        /// </summary>
        public DateTime UpdateTime { get; set; }
        /// <summary>
        /// 是否试用
        /// </summary>
        public bool IsTest { get; set; }
    }
}
