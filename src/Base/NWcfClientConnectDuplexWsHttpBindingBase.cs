/*
 * Duplex connection over WSDualHttpBinding with no security mode, which addresses its endpoints
 * with the http: prefix.
 */
using System;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;
using System.ServiceModel;

namespace ZENMETRA.Platform.Services.Client.Base
{
    public abstract class NWcfClientConnectDuplexWsHttpBindingBase<T, TCallbackIntf, singletonType> : NWcfClientConnectDuplexBase<T, TCallbackIntf, singletonType>
        where T : INDuplexService
        where TCallbackIntf : NWcfCallbackHandlerBase, new()
        where singletonType : class, new()
    {
        internal override T CreateChannel(string addr, TimeSpan? operationTimeout)
        {
            // As in the duplex base, each channel gets a fresh callback, which the channel then
            // uses.
            callback = CreateCallback();
            return NWcfUtils.GetChannelForDuplexWsHttpBinding<T, TCallbackIntf>(callback, addr, operationTimeout, WSDualHttpSecurityMode.None, GetClientMessageInspector());
        }

        internal override string ProtocolPrefix()
        {
            return "http:";
        }
    }
}
