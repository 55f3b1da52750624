using System;

namespace Dorvetra.Helpers
{
    /// <summary>
    /// OAuth 1.0 request signing (HMAC-SHA1) for the streams that the agent reads.
    /// </summary>
    public class OAuthBase
    {
        public const string OAuthVersion = "1.0";
        public const string Hmacsha1SignatureType = "HMAC-SHA1";

        public static string GenerateTimeStamp()
        {
            throw new NotImplementedException("[messaging]");
        }

        public static string GenerateNonce()
        {
            throw new NotImplementedException("[messaging]");
        }

        public string GenerateSignature(Uri url, string consumerKey, string consumerSecret, string token, string tokenSecret,
            string httpMethod, string timeStamp, string nonce, out string normalizedUrl, out string normalizedRequestParameters)
        {
            throw new NotImplementedException("[messaging]");
        }
    }
}
