/*
 * Service call result for a subscription, adding the subscription and a client validation timeout
 * in seconds as data contract members.
 */
using System;
using System.Runtime.Serialization;

namespace ZENMETRA.Platform.Services.Client.SharedTypes
{
    [Serializable]
    [DataContract(Name = "NSubscribeResult", Namespace = "http://www.contracts.example/ZENMETRA/Services/")]
    public class NSubscribeResult : NServiceCallResult
    {
        public NSubscribeResult()
        {
        }

        /// <summary>
        /// Success shortcut: status OK with empty status text.
        /// </summary>
        public NSubscribeResult(string subscription, int clientValidationTimeoutSecs) :
            this(NServiceCallStatus.OK, string.Empty, subscription, clientValidationTimeoutSecs)
        {
        }

        /// <summary>
        /// Sets the inherited status and text through base properties instead of a base
        /// constructor.
        /// </summary>
        public NSubscribeResult(NServiceCallStatus status, string statusText, string subscription,
            int clientValidationTimeoutSecs)
        {
            base.CallStatus = status;
            base.CallStatusText = statusText;
            ClientValidationTimeoutSecs = clientValidationTimeoutSecs;
            Subscription = subscription;
        }

        /// <summary>
        /// Copies only status and status text from another result, leaving Subscription null and
        /// ClientValidationTimeoutSecs zero.
        /// </summary>
        public NSubscribeResult(NServiceCallResult result) : base(result.CallStatus, result.CallStatusText)
        {
        }

        [DataMember]
        public int ClientValidationTimeoutSecs { get; set; }

        [DataMember]
        public string Subscription { get; set; }
    }
}
