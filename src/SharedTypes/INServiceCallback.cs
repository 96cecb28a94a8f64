/*
 * Callback contract through which a duplex service server makes one-way calls on clients.
 */
namespace ZENMETRA.Platform.Services.Client.SharedTypes
{
    using System.ServiceModel;

    public interface INServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void IsAlive();

        [OperationContract(IsOneWay = true)]
        void CloseService();
    }
}
