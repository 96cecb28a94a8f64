/*
 * Pairs a service address string with the WCF binding to use for it; the parameterless constructor
 * leaves both null for later assignment.
 */
using System.ServiceModel.Channels;

namespace ZENMETRA.Platform.Services.Client.SharedTypes
{
    public class NServiceBindingInfo
    {
        public string ServiceAddress { get; set; }

        public Binding Binding { get; set; }

        public NServiceBindingInfo()
        {

        }

        public NServiceBindingInfo(string address, Binding binding)
        {
            ServiceAddress = address;
            Binding = binding;
        }
    }
}
