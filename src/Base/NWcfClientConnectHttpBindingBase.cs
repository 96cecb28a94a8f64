/*
 * Connection base for BasicHttpBinding: http: addresses, no security mode, and the inspector from
 * GetClientMessageInspector on each channel.
 */
using ZENMETRA.Platform.Services.Client.Inspectors;
using ZENMETRA.Platform.Services.Client.Utils;
using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace ZENMETRA.Platform.Services.Client.Base
{
    public abstract class NWcfClientConnectHttpBindingBase<T, singletonType> : NWcfClientConnectBase<T, singletonType> where singletonType : new()
    {
        internal sealed override string ProtocolPrefix() { return "http:"; }
        internal sealed override T CreateChannel(string addr, TimeSpan? operationTimeout)
        {
            return NWcfUtils.GetChannelForBasicHttp<T>(addr, operationTimeout, BasicHttpSecurityMode.None, GetClientMessageInspector());
        }
    }
}
