using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Selnevio.Common.Api.Client
{
    /// <summary>
    /// Thrown when a service's root address is asked for before one was set.
    /// </summary>
    public class RootUriNotSetException : Exception
    {
        public RootUriNotSetException(ServiceType serviceType) : base("没有设置服务地址：" + serviceType) { }
    }

    /// <summary>
    /// Keeps one root address per service and opens WCF channels (BasicHttpBinding) at the root
    /// plus the contract's name, e.g. http://localhost:9003/IAuthorization.
    /// </summary>
    public static class ServiceChannelEx
    {
        private static readonly Dictionary<ServiceType, string> rootUris = new Dictionary<ServiceType, string>();

        public static void SetRootUri(ServiceType serviceType, string rootUri)
        {
            lock (rootUris) rootUris[serviceType] = rootUri;
        }
        public static string GetRootUri(ServiceType serviceType)
        {
            lock (rootUris)
                if (rootUris.TryGetValue(serviceType, out var rootUri) && !string.IsNullOrWhiteSpace(rootUri)) return rootUri;
            throw new RootUriNotSetException(serviceType);
        }
        public static void ClearRootUris()
        {
            lock (rootUris) rootUris.Clear();
        }
        public static string GetAddress<T>(string rootUri) => rootUri.TrimEnd('/') + "/" + typeof(T).Name;

        public static T GetApi<T>(ServiceType serviceType)
        {
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
            return new ChannelFactory<T>(binding, new EndpointAddress(GetAddress<T>(GetRootUri(serviceType)))).CreateChannel();
        }
        /// <summary>
        /// Closes the channel, aborting it when it is faulted.
        /// </summary>
        public static void Close(object channel)
        {
            var comm = channel as ICommunicationObject;
            if (comm == null) return;
            if (comm.State == CommunicationState.Faulted) comm.Abort();
            else if (comm.State != CommunicationState.Closed) comm.Close();
        }
    }
}
