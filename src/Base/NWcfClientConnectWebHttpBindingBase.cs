/*
 * Connection base for REST endpoints over WebHttp: it rewrites addresses with
 * ReplaceRestEndpointAddressToApi and always uses the web inspector, which puts values into HTTP
 * headers.
 */
using System;
using ZENMETRA.Platform.Services.Client.Inspectors;
using ZENMETRA.Platform.Services.Client.Utils;
using System.ServiceModel.Description;

namespace ZENMETRA.Platform.Services.Client.Base
{
    public abstract class NWcfClientConnectWebHttpBindingBase<T, singletonType> : NWcfClientConnectBase<T, singletonType> where singletonType : new()
    {
        internal sealed override string ProtocolPrefix() { return "http:"; }
        internal sealed override T CreateChannel(string addr, TimeSpan? operationTimeout)
        {
            return NWcfUtils.GetChannelForWebHttp<T>(addr, operationTimeout, (addr.StartsWith("https")) ? System.ServiceModel.WebHttpSecurityMode.Transport : System.ServiceModel.WebHttpSecurityMode.None, GetClientMessageInspector());
        }
        protected override IEndpointBehavior GetClientMessageInspector() { return new NClientMessageWebInspector(); }

        protected override string ReplaceEndpointAddress(string address)
        {
            return NWcfUtils.ReplaceRestEndpointAddressToApi(address);
        }
    }
}
