namespace Selnevio.Common.Api.Client
{
    /// <summary>
    /// 服务类型 (stored as int; 0 is never seeded)
    /// </summary>
    public enum ServiceType
    {
        授权 = 1,
        Update = 2,
        Common = 3,
        SaleService = 4,
        ProductService = 5,
        AuthService = 6
    }
}
