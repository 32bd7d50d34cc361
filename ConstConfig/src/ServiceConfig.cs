/*
 * Compile-time constant base URLs for two HTTP service endpoints.
 */
namespace ConstConfig
{
    public class ServiceConfig
    {
        public const string Host = "http://www.service-host.example:9000";
        /// <summary>
        /// Unlike Host, this address ends with a trailing slash.
        /// </summary>
        public const string UpdateService = "http://www.update-host.example:6663/";
    }
}
