using System;
using System.Runtime.Serialization;

namespace ZENMETRA.Platform.Services.Client.SharedTypes
{
    /// <summary>
    /// The status and text that every service operation answers; an exception gives an error
    /// result carrying its message.
    /// </summary>
    [Serializable]
    [DataContract(Name = "NServiceCallResult", Namespace = Namespaces.Services)]
    public class NServiceCallResult
    {
        public NServiceCallResult()
        {
        }

        public NServiceCallResult(NServiceCallStatus status, string statusText)
        {
            CallStatus = status;
            CallStatusText = statusText;
        }

        public NServiceCallResult(Exception error) : this(NServiceCallStatus.Error, error.Message)
        {
        }

        [DataMember]
        public NServiceCallStatus CallStatus { get; set; }

        [DataMember]
        public string CallStatusText { get; set; }
    }
}
