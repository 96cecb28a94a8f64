/*
 * Holds the Services namespace URI as a constant.
 */
namespace ZENMETRA.Platform.Services.Client
{
    public class Namespaces
    {
        public const string Services = "http://www.vendor.example/ZENMETRA/Services/";
    }
}
