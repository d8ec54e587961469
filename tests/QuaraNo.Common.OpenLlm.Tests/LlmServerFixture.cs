using LlmServer;
using Microsoft.AspNetCore.Builder;

namespace QuaraNo.Common.OpenLlm.Tests;

/// <summary>The stand-in LLM server of stubs/LlmServer, started in-process on 127.0.0.1 and a free port, with an API key</summary>
public sealed class LlmServerFixture : IAsyncLifetime
{
  public const string ApiKey = "test-key";
  /// <summary>
  /// Port 0 lets the system pick a free port.
  /// </summary>
  readonly WebApplication app = LlmServerApp.Create(["--urls", "http://127.0.0.1:0", "--api-key", ApiKey]);

  /// <summary>
  /// The real port is known only after InitializeAsync has started the app.
  /// </summary>
  public string Url => app.Urls.First();

  public Task InitializeAsync() => app.StartAsync();

  public async Task DisposeAsync() => await app.DisposeAsync();
}

/// <summary>
/// Test classes in this collection share one server, and xunit runs them one after another.
/// </summary>
[CollectionDefinition(nameof(LlmServerFixture))]
public class LlmServerCollection : ICollectionFixture<LlmServerFixture>
{
}
