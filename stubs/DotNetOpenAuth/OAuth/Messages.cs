// Stand-in for DotNetOpenAuth.OAuth.Messages (no registry serves DotNetOpenAuth): what a consumer
// sends and receives while it obtains request and access tokens.
using System;
using DotNetOpenAuth.OAuth.ChannelElements;

namespace DotNetOpenAuth.OAuth.Messages
{
    /// <summary>
    /// The consumer's request for a request token (temporary credentials).
    /// </summary>
    public class UnauthorizedTokenRequest
    {
        internal UnauthorizedTokenRequest(string consumerKey, string callback)
        {
            ConsumerKey = consumerKey;
            Callback = callback;
        }

        public string ConsumerKey { get; private set; }

        /// <summary>The oauth_callback sent ("oob" when none was given).</summary>
        public string Callback { get; private set; }
    }

    /// <summary>
    /// The provider's answer with a request token and its secret.
    /// </summary>
    public class UnauthorizedTokenResponse : ITokenSecretContainingMessage
    {
        public string Token { get; set; }

        public string TokenSecret { get; set; }
    }

    /// <summary>
    /// The provider's answer with an access token and its secret.
    /// </summary>
    public class AuthorizedTokenResponse : ITokenSecretContainingMessage
    {
        public string AccessToken { get; set; }

        public string TokenSecret { get; set; }

        string ITokenSecretContainingMessage.Token
        {
            get { return AccessToken; }
            set { AccessToken = value; }
        }
    }
}
