namespace ZENMETRA.Platform.Services.Client.SharedTypes
{
    using System.ServiceModel;

    /// <summary>
    /// Provides base methods for duplex services. A duplex service, allows the server has the rights to call methods on the client.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(INServiceCallback))]
    public interface INDuplexService : INService
    {
        /// <summary>
        /// Connect other clients with the duplex service host object.
        /// </summary>
        /// <param name="subscriberInfo">The subscriber identification string.</param>
        /// <returns>Returns an instance of <see cref="NSubscribeResult"/>.</returns>
        [OperationContract()]
        NSubscribeResult Subscribe(string subscriberInfo);
    }
}
