/*
 * Checks that ConstConfigMgr serves constants from the ConstConfig assembly and from app settings,
 * and that UriBaseMgr builds its base URI from the same host.
 */
using GenerateTool;
using Xunit;

namespace Tests
{
    public class ConstConfigTests
    {
        [Fact]
        public void ConstsComeFromConstConfigDllAndAppSettings()
        {
            // Clears the cache so the values are read afresh and not kept from an earlier call.
            ConstConfigMgr.ClearCache();
            Assert.Equal(ConstConfig.ServiceConfig.Host, ConstConfigMgr.GetConst(ConstName.Host));
            Assert.Equal(ConstConfig.ServiceConfig.UpdateService, ConstConfigMgr.GetKeyValues()["UpdateService"]);
            Assert.Equal("http://localhost:9003", ConstConfigMgr.GetConst(ConstName.授权服务器));
            // This name resolves, but GetNames lists it only when true is passed, and an unknown
            // name gives null.
            Assert.DoesNotContain("授权服务器", ConstConfigMgr.GetNames());
            Assert.Contains("授权服务器", ConstConfigMgr.GetNames(true));
            Assert.Null(ConstConfigMgr.GetConst("NoSuchName"));
        }

        [Fact]
        public void BaseUriEndsWithSlash()
        {
            Assert.Equal(ConstConfig.ServiceConfig.Host + "/", UriBaseMgr.BaseUri.ToString());
        }
    }
}
