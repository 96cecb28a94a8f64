/*
 * Web flavour of the inspector: values travel as plain HTTP headers on the request, and reply
 * headers are read from the HTTP response.
 */
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Platform.Services.Client.Inspectors.Bases;
using System;
using System.ServiceModel.Channels;

namespace ZENMETRA.Platform.Services.Client.Inspectors
{
    class NClientMessageWebInspector : NClientMessageInspectorBase
    {
        protected override void AddToHeader(ref Message request, string key, string value)
        {
            // Empty or unassigned values are not sent as headers.
            if (value.Assigned())
            {
                HttpRequestMessageProperty httpRequestMessage = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];

                httpRequestMessage.Headers.Add(key, value);
            }
        }
        protected override string FromHeader(ref Message reply, string key)
        {
            var prop = (HttpResponseMessageProperty)reply.Properties[HttpResponseMessageProperty.Name];
            var val = prop.Headers[key];
            if (val.NotAssigned())
            {
                return null;
            }
            // Reply header values arrive URL-escaped, so "a%20b" is returned as "a b".
            return Uri.UnescapeDataString(val);
        }
    }
}
