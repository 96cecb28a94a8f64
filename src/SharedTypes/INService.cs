namespace ZENMETRA.Platform.Services.Client.SharedTypes
{
    using System.ServiceModel;
    using System.ServiceModel.Web;

    /// <summary>
    /// Provides base methods for services.
    /// </summary>
    [ServiceContract(Namespace = Namespaces.Services, Name = "INService")]
    public interface INService
    {
        /// <summary>
        /// Tests the connection to the service.
        /// </summary>
        /// <returns>Returns <see cref="NServiceCallResult"/></returns>
        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        NServiceCallResult TestConnection();
    }
}
