/*
 * Connection base for a custom binding: the subclass supplies the protocol prefix and the Binding,
 * and channels are built from that binding.
 */
using System;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Platform.Services.Client.Inspectors;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace ZENMETRA.Platform.Services.Client.Base
{

    public abstract class NWcfClientConnectCustomBindingBase<T, singletonType> : NWcfClientConnectBase<T, singletonType> where singletonType : new()
    {
        protected abstract string GetProtocolPrefix();
        protected abstract Binding GetCustomBinding();

        internal sealed override string ProtocolPrefix() { return GetProtocolPrefix(); }
        internal sealed override T CreateChannel(string addr, TimeSpan? operationTimeout)
        {
            // GetCustomBinding is called for each channel, so a subclass may return a fresh
            // binding each time.
            return NWcfUtils.GetChannelForCustomBinding<T>(GetCustomBinding(), addr, operationTimeout);
        }
    }
}
