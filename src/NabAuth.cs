using System;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace satin_nab
{
    //////////////////////////////////////////////////////////////////////
    // HTTP message signatures for the NAB direct API.
    //
    // The token is a JWT - header and claims base64url-encoded,
    // HMAC-SHA256 signed with the base64-decoded shared secret - and is
    // sent in the "Authorization" header as "Bearer <token>".
    //
    // * The signed claims are request-host, request-method,
    //   request-resource-path and, for requests with a body, digest
    //   (the body's SHA-256, base64-encoded).
    //
    // * iat and exp are the signing time and time + 120 seconds, and the
    //   JWT id (jti) is unique per request.
    //
    // * The signature is Base64UrlEncode(HMAC-SHA256(key, JWT without
    //   its signature)).
    //////////////////////////////////////////////////////////////////////
    static class NabAuth
    {
        //////////////////////////////////////////////////////////////////
        // Token lifetime in seconds.
        //////////////////////////////////////////////////////////////////
        private const int TokenLifetimeSeconds = 120;

        /// <summary>
        /// Returns the whole header value "Bearer &lt;header&gt;.&lt;claims&gt;.&lt;signature&gt;".
        /// It throws FormatException when the secret is not base64, and the caller reports that as
        /// an auth failure.
        /// </summary>
        public static string BuildAuthorization(
            string keyId,
            string secret,
            string merchantId,
            string host,
            string method,
            string path,
            byte[] body)
        {
            // Unix seconds from the local clock. With iat 1000 the token carries exp 1120.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            JObject header = new JObject();

            header["alg"] = "HS256";
            header["kid"] = keyId;
            header["typ"] = "JWT";

            JObject payload = new JObject();

            //
            // The digest is only sent when there is something to digest.
            //
            if (body != null && body.Length > 0)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    payload["digest"] = Convert.ToBase64String(sha.ComputeHash(body));
                }
                payload["digestAlgorithm"] = "SHA-256";
            }

            payload["iat"] = now;
            payload["exp"] = now + TokenLifetimeSeconds;
            payload["iss"] = merchantId;
            payload["jti"] = Guid.NewGuid().ToString();
            payload["request-host"] = host;
            payload["request-method"] = method;
            payload["request-resource-path"] = path;
            payload["v-c-jwt-version"] = "2";
            payload["v-c-merchant-id"] = merchantId;

            // Both parts are compact JSON. The signature covers exactly these strings, which are
            // reused unchanged in the returned token.
            string signingInput = Base64Url(
                Encoding.UTF8.GetBytes(header.ToString(Formatting.None)))
                + "." + Base64Url(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)));

            //
            // Whitespace around the shared secret is trimmed before decoding.
            //
            byte[] key = Convert.FromBase64String(secret.Trim());

            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                byte[] signature = hmac.ComputeHash(Encoding.UTF8.GetBytes(signingInput));
                return "Bearer " + signingInput + "." + Base64Url(signature);
            }
        }

        /// <summary>
        /// Unpadded base64url: "+" becomes "-", "/" becomes "_" and a trailing "=" is dropped, so
        /// "ab+/Cw==" becomes "ab-_Cw".
        /// </summary>
        private static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }
    }
}
