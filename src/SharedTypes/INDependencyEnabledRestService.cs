/*
 * Declares a REST contract, extending INRestService, through which a caller reports a database
 * change as a GET request with every value in the query string. Both operations take an operation
 * type and a JSON list of changed items as strings and return an NServiceCallResult as JSON. They
 * differ only in whether the source is named by a subscriber id or by a table name.
 */
namespace ZENMETRA.Platform.Services.Client.SharedTypes
{
    using System.ServiceModel;
    using System.ServiceModel.Web;

    using SwaggerWcf.Attributes;

    /// <summary>
    /// Namespaces.Services is the same namespace the base contracts use, so the inherited and the
    /// new operations share one contract namespace.
    /// </summary>
    [ServiceContract(Namespace = Namespaces.Services, Name = "INDependencyEnabledRestService")]
    public interface INDependencyEnabledRestService : INRestService
    {
        /// <summary>
        /// The changed items arrive as a raw string from the query string, so a caller must
        /// URL-encode the JSON, and this method gets it unparsed. The operation type and the
        /// subscriber id are also plain strings, and this contract does not check their format.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET",
                    UriTemplate = "/changeoccuredwithsubscriberid?operationtype={operationtype}&subscriberid={subscriberid}&changeditems={changeditems}",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        NServiceCallResult ChangeOccuredWithSubscriberId([SwaggerWcfParameter(Required = true,
                                                                            Description = "Db operation type: insert, delete, update,truncate")] string operationtype,
                                                        [SwaggerWcfParameter(Required = true,
                                                                            Description = "SubscriberId guid: xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx (UID).")] string subscriberid,
                                                        [SwaggerWcfParameter(Required = true,
                                                                            Description = "ChangedItems, key-value pair list json format \"[{ \\\\\"x\\\" : 25, \\\\\"y\\\\\" : \\\\\"qwe\\\\\" }, { \\\\\"x\\\\\" : 50, \\\\\"y\\\\\" : \\\\\"abc\\\\\" } ]\"")] string changeditems);

        /// <summary>
        /// Uses the same request and response shape as ChangeOccuredWithSubscriberId, but the
        /// second query value is a table name, bound from the table parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET",
                    UriTemplate = "/changeoccuredwithtablename?operationtype={operationtype}&table={table}&changeditems={changeditems}",
                    ResponseFormat = WebMessageFormat.Json,
                    RequestFormat = WebMessageFormat.Json)]
        NServiceCallResult ChangeOccuredWithTableName([SwaggerWcfParameter(Required = true,
                                                                            Description = "Db operation type: insert, delete, update,truncate")] string operationtype,
                                                      [SwaggerWcfParameter(Required = true,
                                                                           Description = "Table name as a string")] string table,
                                                      [SwaggerWcfParameter(Required = true,
                                                                           Description = "ChangedItems, key-value pair list json format \"[{ \\\\\"x\\\" : 25, \\\\\"y\\\\\" : \\\\\"qwe\\\\\" }, { \\\\\"x\\\\\" : 50, \\\\\"y\\\\\" : \\\\\"abc\\\\\" } ]\"")] string changeditems); 
    }
}
