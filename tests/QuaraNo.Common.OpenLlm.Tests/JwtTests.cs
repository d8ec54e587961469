/*
 * Tests JwtTokenHandler and JwtSettings. A token made with one secret validates, both
 * synchronously and asynchronously, and decodes back to its issuer, audience and seconds only with
 * that secret. It is refused after its lifetime. Settings and per-domain secrets are read from
 * configuration.
 */
using Microsoft.Extensions.Configuration;
using QuaraNo.Common.OpenLlm.Jwt;

namespace QuaraNo.Common.OpenLlm.Tests;

public class JwtTests
{
  [Fact]
  public async Task GeneratedTokenValidatesAndDecodesOnlyWithItsSecret()
  {
    var handler = new JwtTokenHandler();
    var token = handler.GenerateToken("secret-one", "issuer", "audience", 60);

    Assert.True(handler.ValidateToken("secret-one", token));
    Assert.True(await handler.ValidateTokenAsync("secret-one", token));
    var payload = handler.DecodeToken<JwtTokenHandler.DefaultPayload>("secret-one", token);
    Assert.Equal(("issuer", "audience", 60), (payload.Issuer, payload.Audience, payload.Seconds));
    Assert.False(handler.ValidateToken("secret-two", token));
    Assert.False(handler.ValidateToken("secret-one", "not.a-token"));
    // An empty secret makes CreateToken throw a plain Exception with exactly this message.
    Assert.Equal("JWT token secret not set", Assert.Throws<Exception>(() => handler.CreateToken("", new JwtTokenHandler.DefaultPayload())).Message);
  }

  [Fact]
  public async Task TokenIsRefusedAfterItsLifetime()
  {
    var handler = new JwtTokenHandler();
    var token = handler.GenerateToken("secret-one", "issuer", "audience", 1);

    // The wait exceeds the lifetime by more than a second, so the test does not hinge on how
    // expiry time is rounded.
    await Task.Delay(2100);
    Assert.False(handler.ValidateToken("secret-one", token));
    Assert.False(await handler.ValidateTokenAsync("secret-one", token));
  }

  [Fact]
  public void SettingsAndSecretsPerDomainComeFromConfiguration()
  {
    var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
      ["JWT:secret"] = "main-secret",
      ["JWT:secrets:Example.COM"] = "example-secret",
    }).Build();

    Assert.Equal("main-secret", new JwtSettings(configuration).Secret);
    // The domain key comes back lower-cased: "Example.COM" in configuration is returned as
    // "example.com".
    Assert.Equal(new Dictionary<string, string> { ["example.com"] = "example-secret" }, new JwtTokenHandler().GetSecretsPerDomain(configuration));
  }
}
