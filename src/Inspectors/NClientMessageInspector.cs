using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Platform.Services.Client.Inspectors.Bases;
using System.ServiceModel.Channels;

namespace ZENMETRA.Platform.Services.Client.Inspectors
{
    class NClientMessageInspector : NClientMessageInspectorBase
    {
        /// <summary>
        /// Empty values are skipped. Headers go in the empty namespace, where the service side
        /// reads them.
        /// </summary>
        protected override void AddToHeader(ref Message request, string key, string value)
        {
            if (value.Assigned())
            {
                request.Headers.Add(MessageHeader.CreateHeader(key, string.Empty, value));
            }
        }
        protected override string FromHeader(ref Message reply, string key)
        {
            var index = reply.Headers.FindHeader(key, string.Empty);
            return index < 0 ? null : reply.Headers.GetHeader<string>(index);
        }
    }
}
