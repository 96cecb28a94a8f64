namespace ZENMETRA.Platform.Services.Client.SharedTypes
{
    using System.IO;
    using System.ServiceModel;
    using System.ServiceModel.Web;

    /// <summary>
    /// Provides base methods for rest services.
    /// </summary>
    [ServiceContract(Namespace = Namespaces.Services, Name = "INRestService")]
    public interface INRestService : INService
    {
        /// <summary>
        /// Gets the swagger json definition for this service interface.
        /// </summary>
        /// <returns>Returns swagger json specifications.</returns>
        [OperationContract]
        [WebInvoke(Method = "GET",
                    UriTemplate = "/api-docs",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        Stream GetSwaggerJSon();

        /// <summary>
        /// For ping.
        /// </summary>
        /// <returns>Returns an instance of <see cref="NServiceCallResult"/>.</returns>
        [OperationContract]
        [WebInvoke(Method = "GET",
                    UriTemplate = "/ping",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        NServiceCallResult Ping();
    }
}
