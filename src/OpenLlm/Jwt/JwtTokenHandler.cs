/*
 * Issues and checks HMAC-SHA256 JWTs. Every operation builds a fresh builder from the secret it is
 * given through GetBuilder, so the same secret must be used to sign and to verify. GenerateToken
 * fills a DefaultPayload with an expiry and encodes it through CreateToken. ValidateToken and
 * ValidateTokenAsync turn the common decode and signature failures into false, while DecodeToken
 * lets them propagate. Per-domain secrets come from the JWT:secrets configuration section.
 */
using JWT.Algorithms;
using JWT.Builder;
using JWT.Exceptions;
using JWT.Serializers;
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace QuaraNo.Common.OpenLlm.Jwt
{
    public class JwtTokenHandler : IJwtTokenHandler
    {
        public readonly JwtBuilder JwtBuilder;

        public JwtTokenHandler()
        {
            JwtBuilder = new JwtBuilder();
        }

        /// <summary>
        /// Returns an empty map when the section has no children; each child key becomes a
        /// lowercased domain name mapped to that child's value.
        /// </summary>
        public virtual Dictionary<string, string> GetSecretsPerDomain(IConfiguration configuration)
        {
            Dictionary<string, string> secretsPerDomain = new Dictionary<string, string>();

            IConfigurationSection? jwtSection = configuration.GetSection("JWT");
            if (jwtSection != null)
            {
                IConfigurationSection? secrets = jwtSection.GetSection("secrets");
                if (secrets != null)
                {
                    IEnumerable<IConfigurationSection> children = secrets.GetChildren();
                    foreach (IConfigurationSection item in children)
                    {
                        // Lowercasing the key lets callers look up a domain without matching the
                        // casing used in configuration.
                        secretsPerDomain.Add(item.Key.ToLowerInvariant(), item.Value);
                    }
                }
            }

            return secretsPerDomain;
        }

        /// <summary>
        /// Symmetric HMAC-SHA256, so one secret both signs and verifies; MustVerifySignature makes
        /// Decode check the signature rather than only parsing the token.
        /// </summary>
        protected virtual JwtBuilder GetBuilder(string secret)
        {
            return JwtBuilder.Create()
                                .WithAlgorithm(new HMACSHA256Algorithm()) // symmetric
                                .WithSecret(secret)
                                .WithJsonSerializer(new SystemTextSerializer())
                                .MustVerifySignature();
        }

        #region IJwtTokenHandler
        public string GenerateToken(string secret, string issuer, string audience, int seconds)
        {
            // exp is now plus the lifetime in Unix seconds; with seconds = 3600 issued at Unix
            // time t, exp is t + 3600.
            return CreateToken(secret, new DefaultPayload()
            {
                Issuer = issuer,
                Audience = audience,
                Seconds = seconds,
                exp = DateTimeOffset.UtcNow.AddSeconds(seconds).ToUnixTimeSeconds()
            });
        }

        public bool ValidateToken(string secret, string token)
        {
            JwtBuilder? builder = GetBuilder(secret);
            try
            {
                // Any exception type other than the four caught below escapes to the caller
                // instead of yielding false.
                DefaultPayload? valid = builder.Decode<DefaultPayload>(token);
                return valid != null;
            }
            catch (Exception ex) when (ex is SignatureVerificationException or ArgumentException or FormatException or JsonException)
            {
                return false;
            }
        }

        public async Task<bool> ValidateTokenAsync(string secret, string token)
        {
            // Yield returns control to the caller before any work, so the synchronous decode below
            // runs as a continuation.
            await Task.Yield();

            JwtBuilder? builder = GetBuilder(secret);

            try
            {
                DefaultPayload? valid = builder.Decode<DefaultPayload>(token);
                return valid != null;
            }
            catch (Exception ex) when (ex is SignatureVerificationException or ArgumentException or FormatException or JsonException)
            {
                return false;
            }
        }
        #endregion

        #region Encoding
        public string CreateToken<T>(string secret, T payload)
            where T : class, new()
        {
            // A null or empty secret is rejected before a builder is made.
            if (String.IsNullOrEmpty(secret))
                throw new Exception("JWT token secret not set");

            JwtBuilder builder = GetBuilder(secret);

            return builder.Encode(payload);
        }

        /// <summary>
        /// Unlike ValidateToken, decode and signature failures are not caught here and reach the
        /// caller.
        /// </summary>
        public T DecodeToken<T>(string secret, string token)
            where T : class, new()
        {
            if (String.IsNullOrEmpty(secret))
                throw new Exception("JWT token secret not set");

            JwtBuilder builder = GetBuilder(secret);
            return builder.Decode<T>(token);
        }
        #endregion

        /// <summary>
        /// Claims written into generated tokens; Seconds keeps the requested lifetime and exp holds
        /// the absolute expiry in Unix seconds.
        /// </summary>
        public class DefaultPayload
        {
            public string? Issuer { get; set; }
            public string? Audience { get; set; }
            public int? Seconds { get; set; }
            public long? exp { get; set; }
        }
    }
}
