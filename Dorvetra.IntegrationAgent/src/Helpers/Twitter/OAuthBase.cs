using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Dorvetra.Helpers
{
    /// <summary>
    /// OAuth 1.0 request signing (HMAC-SHA1) for the streams that the agent reads.
    /// </summary>
    public class OAuthBase
    {
        public const string OAuthVersion = "1.0";
        public const string Hmacsha1SignatureType = "HMAC-SHA1";

        /// <summary>
        /// Seconds since 1970-01-01 UTC.
        /// </summary>
        public static string GenerateTimeStamp()
        {
            return ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
        }

        public static string GenerateNonce()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Percent-encodes as OAuth 1.0 requires: every byte of the UTF-8 text except the
        /// unreserved characters A-Z a-z 0-9 - . _ ~ becomes %XX with upper-case hex digits.
        /// </summary>
        private static string UrlEncode(string value)
        {
            StringBuilder result = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value ?? ""))
            {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_' || c == '~')
                    result.Append(c);
                else
                    result.AppendFormat("%{0:X2}", b);
            }
            return result.ToString();
        }

        /// <summary>
        /// The signature base string: the method, the URL without query, and the query
        /// parameters with the oauth_ ones, encoded and sorted by name and value.
        /// </summary>
        private string GenerateSignatureBase(Uri url, string consumerKey, string token, string httpMethod, string timeStamp, string nonce,
            out string normalizedUrl, out string normalizedRequestParameters)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            foreach (string pair in url.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string name = equals < 0 ? pair : pair.Substring(0, equals);
                string value = equals < 0 ? "" : pair.Substring(equals + 1);
                parameters.Add(new KeyValuePair<string, string>(UrlEncode(Uri.UnescapeDataString(name)), UrlEncode(Uri.UnescapeDataString(value))));
            }
            parameters.Add(new KeyValuePair<string, string>("oauth_consumer_key", UrlEncode(consumerKey)));
            parameters.Add(new KeyValuePair<string, string>("oauth_nonce", UrlEncode(nonce)));
            parameters.Add(new KeyValuePair<string, string>("oauth_signature_method", Hmacsha1SignatureType));
            parameters.Add(new KeyValuePair<string, string>("oauth_timestamp", UrlEncode(timeStamp)));
            if (!string.IsNullOrEmpty(token))
                parameters.Add(new KeyValuePair<string, string>("oauth_token", UrlEncode(token)));
            parameters.Add(new KeyValuePair<string, string>("oauth_version", OAuthVersion));

            normalizedUrl = string.Format("{0}://{1}", url.Scheme.ToLowerInvariant(), url.Host.ToLowerInvariant());
            if (!url.IsDefaultPort)
                normalizedUrl += ":" + url.Port;
            normalizedUrl += url.AbsolutePath;
            normalizedRequestParameters = string.Join("&", parameters
                .OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));

            return string.Format("{0}&{1}&{2}", httpMethod.ToUpperInvariant(), UrlEncode(normalizedUrl), UrlEncode(normalizedRequestParameters));
        }

        /// <summary>
        /// HMAC-SHA1 of the signature base string, keyed with the encoded consumer secret and
        /// token secret joined by "&amp;", in Base64.
        /// </summary>
        public string GenerateSignature(Uri url, string consumerKey, string consumerSecret, string token, string tokenSecret,
            string httpMethod, string timeStamp, string nonce, out string normalizedUrl, out string normalizedRequestParameters)
        {
            string signatureBase = GenerateSignatureBase(url, consumerKey, token, httpMethod, timeStamp, nonce, out normalizedUrl, out normalizedRequestParameters);
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(UrlEncode(consumerSecret) + "&" + UrlEncode(tokenSecret))))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase)));
            }
        }
    }
}
