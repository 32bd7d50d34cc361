/*
 * Maps each ServiceType member to a Chinese display name through the switch. Any other value, such
 * as 0 or an unknown number read back from storage, falls to default. That case yields a fixed
 * prefix followed by ToString, which for an undefined enum value is its number.
 */
namespace Selnevio.Common.Api.Client
{
    /// <summary>
    /// 服务类型 拓展
    /// </summary>
    public static class ServiceTypeEx
    {
        /// <summary>
        /// 获取服务的名称
        /// </summary>
        public static string ServiceName(this ServiceType serviceType)
        {
            switch (serviceType)
            {
                case ServiceType.授权:
                    return "授权服务";
                case ServiceType.Update:
                    return "更新服务";
                case ServiceType.Common:
                    return "公共服务";
                case ServiceType.SaleService:
                    return "销售服务";
                case ServiceType.ProductService:
                    return "产品服务";
                case ServiceType.AuthService:
                    return "认证服务";
                default:
                    return "未知服务" + serviceType.ToString();
            }
        }
    }
}
