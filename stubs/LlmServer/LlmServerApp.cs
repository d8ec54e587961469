// Stand-in LLM server: no Ollama or OpenAI server and no model can be had here, so this small program
// plays Ollama's HTTP API (/api/show, /api/chat, /api/embeddings) and OpenAI's (/v1/chat/completions,
// /v1/embeddings) for the tests and the example. Its answers are computed from each request: what the
// user said is echoed with a note of what the request carried; embeddings are hashed from the text.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LlmServer;

public static class LlmServerApp
{
  record Model(string Family, string[] Capabilities, string InfoKey, int Length, string ParameterSize, string QuantizationLevel);

  static readonly Dictionary<string, Model> Models = new()
  {
    ["llama3.2"] = new("llama", ["completion", "tools", "vision"], "context_length", 8192, "3.2B", "Q4_K_M"),
    ["nomic-embed-text"] = new("nomic-bert", ["embedding"], "embedding_length", 16, "137M", "F16"),
  };

  /// <summary>Builds the server from command-line arguments: --urls, and --api-key to require a Bearer key</summary>
  public static WebApplication Create(string[] args)
  {
    var app = WebApplication.CreateBuilder(args).Build();
    var apiKey = app.Configuration["api-key"];
    app.Use(async (context, next) =>
    {
      if (!string.IsNullOrEmpty(apiKey) && context.Request.Headers.Authorization != $"Bearer {apiKey}")
        await Error(context, 401, "invalid or missing api key");
      else
        await next(context);
    });

    Map(app, "/api/show", null, (context, body, name, model) => context.Response.WriteAsJsonAsync(new JsonObject
    {
      ["capabilities"] = new JsonArray(model.Capabilities.Select(c => JsonValue.Create(c)).ToArray()),
      ["details"] = new JsonObject { ["family"] = model.Family, ["parameter_size"] = model.ParameterSize, ["quantization_level"] = model.QuantizationLevel },
      ["model_info"] = new JsonObject { [$"{model.Family}.{model.InfoKey}"] = model.Length },
    }));
    Map(app, "/api/chat", "completion", async (context, body, name, model) =>
    {
      var chunks = Answer(body);
      if (!((bool?)body["stream"] ?? true))
      {
        context.Response.ContentType = "application/json";
        await Send(context, OllamaChunk(name, string.Concat(chunks), true));
        return;
      }
      context.Response.ContentType = "application/x-ndjson";
      foreach (var chunk in chunks)
        await Send(context, OllamaChunk(name, chunk, false) + "\n");
      await Send(context, OllamaChunk(name, "", true) + "\n");
    });
    Map(app, "/api/embeddings", "embedding", (context, body, name, model) =>
      context.Response.WriteAsJsonAsync(new { embedding = Vector((string?)body["prompt"] ?? "", model.Length) }));

    Map(app, "/v1/chat/completions", "completion", async (context, body, name, model) =>
    {
      var chunks = Answer(body);
      if (!((bool?)body["stream"] ?? false))
      {
        // Token counts here are space-separated word counts, whereas OpenAI counts tokens with its
        // tokenizer.
        var promptTokens = body["messages"]!.AsArray().Sum(m => ((string?)m?["content"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        await context.Response.WriteAsJsonAsync(new
        {
          id = $"chatcmpl-{Guid.NewGuid():N}",
          @object = "chat.completion",
          model = name,
          choices = new[] { new { index = 0, message = new { role = "assistant", content = string.Concat(chunks) }, finish_reason = "stop" } },
          usage = new { prompt_tokens = promptTokens, completion_tokens = chunks.Length, total_tokens = promptTokens + chunks.Length },
        });
        return;
      }
      context.Response.ContentType = "text/event-stream";
      foreach (var chunk in chunks)
        await Send(context, $"data: {JsonSerializer.Serialize(new { choices = new[] { new { index = 0, delta = new { content = chunk } } } })}\n\n");
      await Send(context, "data: [DONE]\n\n");
    });
    Map(app, "/v1/embeddings", "embedding", (context, body, name, model) => context.Response.WriteAsJsonAsync(new
    {
      @object = "list",
      data = new[] { new { @object = "embedding", index = 0, embedding = Vector((string?)body["input"] ?? "", model.Length) } },
      model = name,
    }));
    return app;
  }

  static void Map(WebApplication app, string path, string? capability, Func<HttpContext, JsonNode, string, Model, Task> handle)
  {
    app.MapPost(path, async context =>
    {
      var body = await JsonNode.ParseAsync(context.Request.Body) ?? new JsonObject();
      var name = (string?)(body["model"] ?? body["name"]) ?? "";
      if (!Models.TryGetValue(name, out var model))
        await Error(context, 404, $"model \"{name}\" not found");
      else if (capability != null && !model.Capabilities.Contains(capability))
        await Error(context, 400, $"model \"{name}\" does not support {capability}");
      else
        await handle(context, body, name, model);
    });
  }

  static Task Error(HttpContext context, int status, string message)
  {
    context.Response.StatusCode = status;
    // Every error here, on Ollama paths too, is {"error":{"message":...}}, OpenAI's shape; Ollama
    // itself sends error as a plain string.
    return context.Response.WriteAsJsonAsync(new { error = new { message } });
  }

  static async Task Send(HttpContext context, string text)
  {
    await context.Response.WriteAsync(text);
    await context.Response.Body.FlushAsync();
  }

  static string OllamaChunk(string model, string content, bool done) =>
    JsonSerializer.Serialize(new { model, message = new { role = "assistant", content }, done });

  /// <summary>The answer in chunks of one word each: what the user said since the last answer, and what the request carried</summary>
  static string[] Answer(JsonNode body)
  {
    var messages = body["messages"]?.AsArray() ?? [];
    var said = messages.Reverse().TakeWhile(m => (string?)m?["role"] != "assistant")
      .Where(m => (string?)m?["role"] == "user").Select(m => (string?)m?["content"]).Reverse();
    var images = messages.SelectMany(m => m?["images"]?.AsArray() ?? []).Select(i => Convert.FromBase64String((string)i!).Length).ToList();
    var tools = body["tools"]?.AsArray().Select(t => t?["function"]).Select(f =>
      $"{f?["name"]}({string.Join(", ", f?["parameters"]?["properties"]?.AsObject().Select(p => $"{p.Key}: {p.Value?["type"]}") ?? [])}): {f?["description"]}").ToList() ?? [];
    var text = $"You said: {string.Join(" ", said)} ({messages.Count} messages, {images.Count} image{(images.Count == 1 ? "" : "s")} ({images.Sum()} bytes)"
      + (tools.Count > 0 ? $", tools: {string.Join("; ", tools)})" : ")");
    var words = text.Split(' ');
    // num_predict cuts words here, whereas in Ollama it caps generated tokens.
    if ((int?)body["options"]?["num_predict"] is int count && count > 0)
      words = words.Take(count).ToArray();
    // Here the finished text is wrapped in {"answer":...}, whereas Ollama makes the model write
    // the JSON itself.
    if ((string?)body["format"] == "json")
      words = new JsonObject { ["answer"] = string.Join(' ', words) }.ToJsonString().Split(' ');
    return words.Select((word, i) => i < words.Length - 1 ? word + " " : word).ToArray();
  }

  static float[] Vector(string text, int length)
  {
    var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
    return Enumerable.Range(0, length).Select(i => hash[i % hash.Length] / 255f).ToArray();
  }
}
