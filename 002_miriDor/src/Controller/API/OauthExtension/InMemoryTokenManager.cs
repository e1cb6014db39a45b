using System;
using System.Collections.Generic;
using DotNetOpenAuth.OAuth.ChannelElements;
using DotNetOpenAuth.OAuth.Messages;

namespace miriDor.Controller.API.OauthExtension
{
    /// <summary>
    /// Token manager of one OAuth 1.0a consumer that keeps the tokens and their secrets in memory:
    /// the request token while the user authorizes the app, then the access token.
    /// </summary>
    internal class InMemoryTokenManager : IConsumerTokenManager
    {
        private Dictionary<string, string> tokensAndSecrets = new Dictionary<string, string>();

        public InMemoryTokenManager(string consumerKey, string consumerSecret)
        {
            this.ConsumerKey = consumerKey;
            this.ConsumerSecret = consumerSecret;
        }

        public string ConsumerKey { get; private set; }

        public string ConsumerSecret { get; private set; }

        /// <summary>
        /// Secret of a request or access token; throws for an unknown token.
        /// </summary>
        public string GetTokenSecret(string token)
        {
            lock (tokensAndSecrets)
            {
                string secret;
                if (token == null || !tokensAndSecrets.TryGetValue(token, out secret))
                {
                    throw new KeyNotFoundException("Unknown OAuth token " + token);
                }
                return secret;
            }
        }

        public void StoreNewRequestToken(UnauthorizedTokenRequest request, ITokenSecretContainingMessage response)
        {
            lock (tokensAndSecrets)
            {
                tokensAndSecrets[response.Token] = response.TokenSecret;
            }
        }

        /// <summary>
        /// Forgets the request token (if any) and keeps the access token with its secret.
        /// </summary>
        public void ExpireRequestTokenAndStoreNewAccessToken(string consumerKey, string requestToken, string accessToken, string accessTokenSecret)
        {
            lock (tokensAndSecrets)
            {
                if (requestToken != null)
                {
                    tokensAndSecrets.Remove(requestToken);
                }
                tokensAndSecrets[accessToken] = accessTokenSecret;
            }
        }
    }
}
