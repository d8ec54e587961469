/*
 * Contract for issuing and checking JWTs signed with a shared secret, and for reading per-domain
 * secrets out of configuration.
 */
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuaraNo.Common.OpenLlm.Jwt
{
    public interface IJwtTokenHandler
    {
        /// <summary>
        /// seconds is the token lifetime counted from the moment of issue.
        /// </summary>
        string GenerateToken(string secret, string issuer, string audience, int seconds);
        bool ValidateToken(string secret, string token);
        Task<bool> ValidateTokenAsync(string secret, string token);
        Dictionary<string, string> GetSecretsPerDomain(IConfiguration configuration);
    }
}
