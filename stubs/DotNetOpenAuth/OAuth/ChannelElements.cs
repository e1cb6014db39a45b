// Stand-in for DotNetOpenAuth.OAuth.ChannelElements (no registry serves DotNetOpenAuth): the token
// store a consumer works with, and the PLAINTEXT and HMAC-SHA1 signature methods of RFC 5849.
using System;
using System.Security.Cryptography;
using System.Text;
using DotNetOpenAuth.Messaging;
using DotNetOpenAuth.OAuth.Messages;

namespace DotNetOpenAuth.OAuth.ChannelElements
{
    /// <summary>
    /// Keeps the tokens of an OAuth 1.0a flow and their secrets.
    /// </summary>
    public interface ITokenManager
    {
        /// <summary>The secret of a request or access token this manager holds.</summary>
        string GetTokenSecret(string token);

        /// <summary>Called when the provider has issued a request token (response.Token/TokenSecret).</summary>
        void StoreNewRequestToken(UnauthorizedTokenRequest request, ITokenSecretContainingMessage response);

        /// <summary>Called when a request token was exchanged for an access token.</summary>
        void ExpireRequestTokenAndStoreNewAccessToken(string consumerKey, string requestToken, string accessToken, string accessTokenSecret);
    }

    /// <summary>
    /// A token manager that also knows the consumer's own key and secret.
    /// </summary>
    public interface IConsumerTokenManager : ITokenManager
    {
        string ConsumerKey { get; }

        string ConsumerSecret { get; }
    }

    /// <summary>
    /// A provider's answer that carries a token and its secret.
    /// </summary>
    public interface ITokenSecretContainingMessage
    {
        string Token { get; set; }

        string TokenSecret { get; set; }
    }

    /// <summary>
    /// PLAINTEXT (RFC 5849 3.4.4): the signature is the key itself.
    /// </summary>
    public class PlaintextSigningBindingElement : ITamperProtectionChannelBindingElement
    {
        public string SignatureMethod
        {
            get { return "PLAINTEXT"; }
        }

        public string GetSignature(string signatureBaseString, string consumerSecret, string tokenSecret)
        {
            return SigningKey(consumerSecret, tokenSecret);
        }

        internal static string SigningKey(string consumerSecret, string tokenSecret)
        {
            return HttpUtility.Encode(consumerSecret) + "&" + HttpUtility.Encode(tokenSecret);
        }
    }

    /// <summary>
    /// HMAC-SHA1 (RFC 5849 3.4.2): base64 of the HMAC-SHA1 of the signature base string, keyed
    /// with the encoded consumer secret and token secret joined by '&amp;'.
    /// </summary>
    public class HmacSha1SigningBindingElement : ITamperProtectionChannelBindingElement
    {
        public string SignatureMethod
        {
            get { return "HMAC-SHA1"; }
        }

        public string GetSignature(string signatureBaseString, string consumerSecret, string tokenSecret)
        {
            var key = Encoding.ASCII.GetBytes(PlaintextSigningBindingElement.SigningKey(consumerSecret, tokenSecret));
            using (var hmac = new HMACSHA1(key))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBaseString)));
            }
        }
    }
}
