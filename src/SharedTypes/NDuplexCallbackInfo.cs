/*
 * Immutable serializable pair of a subscriber and an id, both set once through the constructor.
 */
using System;
using System.Runtime.Serialization.Json;

namespace ZENMETRA.Platform.Services.Client.SharedTypes
{
    [Serializable]
    public struct NDuplexCallbackInfo
    {
        public readonly string Subscriber;
        public readonly string Id;

        public NDuplexCallbackInfo(string subscriber, string id)
        {
            Subscriber = subscriber;
            Id = id;
        }
    }
}
