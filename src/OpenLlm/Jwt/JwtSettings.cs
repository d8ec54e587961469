/*
 * Holds the single JWT signing secret, read either from configuration or supplied directly through
 * Create.
 */
using Microsoft.Extensions.Configuration;

namespace QuaraNo.Common.OpenLlm.Jwt
{
    public class JwtSettings
    {
        /// <summary>
        /// Private so that callers outside the class go through Create for a literal secret.
        /// </summary>
        private JwtSettings(string secret)
        {
            Secret = secret;
        }

        public JwtSettings(IConfiguration configuration)
        {
            IConfigurationSection jwt = configuration.GetSection("JWT");
            if (jwt != null)
            {
                string? secret = jwt["secret"];
                // A missing "secret" key leaves Secret unassigned rather than empty.
                if (secret != null)
                    Secret = secret;
            }
        }

        public virtual string Secret { get; set; }

        public static JwtSettings Create(string secret)
        {
            return new JwtSettings(secret);
        }
    }
}
