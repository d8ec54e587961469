using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;
using QuaraNo.Common.OpenLlm.Ollama;

namespace QuaraNo.Common.OpenLlm.Tests;

[Collection(nameof(LlmServerFixture))]
public class OllamaChatContextTests(LlmServerFixture server)
{
  /// <summary>
  /// Each call gives a fresh context with its own history, authenticated with the fixture's key.
  /// </summary>
  OllamaChatContext Context(string? systemPrompt = null) =>
    new() { BaseUrl = server.Url, ApiKey = LlmServerFixture.ApiKey, LanguageModel = "llama3.2", SystemPrompt = systemPrompt };

  /// <summary>
  /// The method's Display description appears in the echoed tool list; the server echoes parameter
  /// names and types but not their descriptions.
  /// </summary>
  [Display(Description = "Adds two numbers")]
  public static int Add([Display(Description = "first number")] int a, int b) => a + b;

  [Fact]
  public async Task ChatKeepsTheConversation()
  {
    var context = Context("Be brief");
    var first = await context.Chat("Hello");
    var second = await context.Chat("Again");

    Assert.True(first.Succes);
    Assert.True(second.Succes);
    // The second request carries 4 messages: system prompt, Hello, first answer and Again. Only
    // user text after the last assistant message is echoed, so Hello is left out.
    Assert.StartsWith("You said: Again (4 messages", second.Data);
    // Enumerating the context yields the message contents in order, system prompt included.
    Assert.Equal(["Be brief", "Hello", first.Data!, "Again", second.Data!], context.ToList());
  }

  [Fact]
  public async Task StreamChatHandsOnEachChunk()
  {
    var chunks = new List<string>();
    // The backslashes check that the text passes through JSON both ways unchanged.
    var result = await Context().StreamChat(@"Open C:\temp\new", chunks.Add);
    var missing = Context();
    missing.LanguageModel = "missing";

    Assert.True(chunks.Count > 1);
    Assert.Equal(result.Data, string.Concat(chunks));
    Assert.StartsWith(@"You said: Open C:\temp\new (", result.Data);
    // Streaming with an unknown model throws HttpRequestException instead of returning a failed
    // result.
    await Assert.ThrowsAsync<HttpRequestException>(() => missing.StreamChat("Hello", chunks.Add));
  }

  [Fact]
  public async Task ImagesGoOutAsBase64()
  {
    var image = new FileInfo(Path.GetTempFileName());
    // Three bytes go out as Base64 and the server decodes them, so its note reads 3 bytes.
    File.WriteAllBytes(image.FullName, [1, 2, 3]);

    var streamed = await Context().StreamChat(false, "What is this?", [image], _ => { }, CancellationToken.None);
    var json = await Context().ChatJson("What is this?", null, [image], CancellationToken.None);

    Assert.Contains("1 image (3 bytes)", streamed.Data);
    // ChatJson asks for JSON, which the server answers as an object with an answer field.
    Assert.Contains("1 image (3 bytes)", (string?)JObject.Parse(json.Data!)["answer"]);
  }

  [Fact]
  public async Task ChatJsonAnswersAJsonObject()
  {
    var result = await Context().ChatJson("Answer in JSON");

    Assert.StartsWith("You said: Answer in JSON", (string?)JObject.Parse(result.Data!)["answer"]);
  }

  [Fact]
  public async Task EmbeddingsComeFromTheEmbeddingsModelOrReportTheError()
  {
    var context = Context();
    context.EmbeddingsModel = "nomic-embed-text";
    var first = await context.Embeddings("first text");
    var second = await context.Embeddings("second text");
    // With no EmbeddingsModel set, the request names the chat model; the server refuses it, and
    // its message comes back as Error.
    var withChatModel = await Context().Embeddings("first text");

    Assert.True(first.Succes);
    // 16 is the length the server gives nomic-embed-text; different texts hash to different
    // vectors.
    Assert.Equal(16, first.Data!.Embedding.Length);
    Assert.NotEqual(first.Data.Embedding, second.Data!.Embedding);
    Assert.False(withChatModel.Succes);
    Assert.Equal("model \"llama3.2\" does not support embedding", withChatModel.Error);
  }

  [Fact]
  public async Task FetchModelInfoReadsContextAndEmbeddingSizes()
  {
    var context = Context();
    context.EmbeddingsModel = "nomic-embed-text";
    await context.FetchModelInfo();

    // The values match the server's model_info for each model: 8192 for llama3.2's context and 16
    // for nomic-embed-text.
    Assert.Equal(8192, context.ContextSize);
    Assert.Equal(16, context.EmbeddingsMaxTokens);
    Assert.Equal("llama", context.LanguageModelInfo.Details.Family);
    Assert.Contains(OllamaModelInfoCapabilities.CapabilityOptions.embedding, context.EmbeddingModelInfo.Capabilities);
  }

  [Fact]
  public async Task RegisteredToolGoesOutWithTheChat()
  {
    var context = Context();
    context.RegisterTool(typeof(OllamaChatContextTests).GetMethod(nameof(Add))!);

    var result = await context.Chat("Add 1 and 2");

    // Parameter types come out as JSON-schema names, so int becomes integer.
    Assert.EndsWith("tools: Add(a: integer, b: integer): Adds two numbers)", result.Data);
  }

  [Fact]
  public async Task AddedMessagesGoOutWithTheNextChatUntilClear()
  {
    var context = Context("Be brief");
    context.AddUserMessageFileContent("notes.txt", "alpha");
    context.AddUserMessageFileContentWithMessage("Read this:", "beta");
    context.AddHistory("gamma");
    var result = await context.Chat("delta");

    Assert.Contains($"({context.MessageCount - 1} messages", result.Data);
    // The file name is quoted before its text, and a message's text follows it after a blank line.
    // Everything added goes out, in order, with the chat.
    Assert.Contains("\"notes.txt\":\n\nalpha Read this:\n\nbeta gamma delta", result.Data);

    context.Clear();
    result = await context.Chat("again");
    // After Clear only the system prompt and the new message are sent, which makes 2.
    Assert.StartsWith("You said: again (2 messages", result.Data);
  }

  [Fact]
  public async Task NumberOfPredictionsCutsTheAnswer()
  {
    var context = Context();
    context.NumberOfPredictions = 3;

    var result = await context.Chat("one two three four");

    // With 3 predictions the server keeps the first three words: "You", "said:" and "one".
    Assert.Equal("You said: one", result.Data);
  }
}
