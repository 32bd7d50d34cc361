namespace Selnevio.SystemAuthorization.Entities
{
    /// <summary>
    /// 客户端类型
    /// </summary>
    public enum ClientType
    {
        /// <summary>
        /// 那个WinForm 客户端
        /// </summary>
        WinForm=1,
        /// <summary>
        /// 那个App
        /// </summary>
        App = 2
    }
}
