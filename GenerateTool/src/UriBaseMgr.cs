/*
 * Builds and caches the base URI from the Host setting, adding a scheme and a trailing slash when
 * they are missing.
 */
using System;

namespace GenerateTool
{
    public class UriBaseMgr
    {
        /// <summary>
        /// Set only after a successful build, so a missing Host makes every read throw again.
        /// </summary>
        static Uri uri;
        public static Uri BaseUri
        {
            get
            {
                if (uri != null) return uri;

                string url;
                var host = ConstConfigMgr.GetConst(ConstName.Host)?.Trim();

                if (string.IsNullOrEmpty(host))
                {
                    throw new Exception("没找到Host的配置！");
                }

                var idx = host.IndexOf("://");
                if (idx > 0 && !host.Substring(0, idx).Contains("/"))
                {
                    url = host;
                }
                else
                {
                    url = "http://" + host;
                }

                //还是要加上去，不然拼接出来的地址很奇怪的
                if (!url.EndsWith("/"))
                {
                    url += "/";
                }
                uri = new Uri(url);
                return uri;
            }
        }
    }
}
