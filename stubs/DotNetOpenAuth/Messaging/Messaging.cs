// Stand-in for DotNetOpenAuth.Messaging (no registry serves DotNetOpenAuth): the endpoints of a
// service provider and the HTTP methods and transport of a message sent to them.
using System;

namespace DotNetOpenAuth.Messaging
{
    /// <summary>
    /// How a message travels: the HTTP verb, and whether the OAuth parameters go in the
    /// Authorization header. Stored as a number in the add-in's database.
    /// </summary>
    [Flags]
    public enum HttpDeliveryMethods
    {
        AuthorizationHeaderRequest = 0x1,
        PostRequest = 0x2,
        GetRequest = 0x4,
        PutRequest = 0x8,
        DeleteRequest = 0x10,
        HeadRequest = 0x20,
        PatchRequest = 0x40,
    }

    public class MessageReceivingEndpoint
    {
        public MessageReceivingEndpoint(string locationUri, HttpDeliveryMethods method)
        {
            Location = new Uri(locationUri);
            AllowedMethods = method;
        }

        public Uri Location { get; private set; }

        public HttpDeliveryMethods AllowedMethods { get; private set; }

        /// <summary>
        /// The HTTP verb of the endpoint; POST when it names none (as the OAuth 1.0a token
        /// endpoints are used).
        /// </summary>
        internal string HttpMethod
        {
            get
            {
                if ((AllowedMethods & HttpDeliveryMethods.PostRequest) != 0) return "POST";
                if ((AllowedMethods & HttpDeliveryMethods.GetRequest) != 0) return "GET";
                if ((AllowedMethods & HttpDeliveryMethods.PutRequest) != 0) return "PUT";
                if ((AllowedMethods & HttpDeliveryMethods.DeleteRequest) != 0) return "DELETE";
                if ((AllowedMethods & HttpDeliveryMethods.HeadRequest) != 0) return "HEAD";
                if ((AllowedMethods & HttpDeliveryMethods.PatchRequest) != 0) return "PATCH";
                return "POST";
            }
        }
    }

    /// <summary>
    /// Signs OAuth 1.0a messages with one signature method (RFC 5849 section 3.4).
    /// </summary>
    public interface ITamperProtectionChannelBindingElement
    {
        /// <summary>The oauth_signature_method value, e.g. "HMAC-SHA1".</summary>
        string SignatureMethod { get; }

        /// <summary>The oauth_signature value for the signature base string.</summary>
        string GetSignature(string signatureBaseString, string consumerSecret, string tokenSecret);
    }
}
