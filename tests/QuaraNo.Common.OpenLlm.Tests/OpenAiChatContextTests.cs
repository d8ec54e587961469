using QuaraNo.Common.OpenLlm.OpenAI;

namespace QuaraNo.Common.OpenLlm.Tests;

[Collection(nameof(LlmServerFixture))]
public class OpenAiChatContextTests(LlmServerFixture server)
{
  OpenAiChatContext Context(string apiKey = LlmServerFixture.ApiKey) =>
    new("llama3.2", "Be brief", 0.5f) { BaseUrl = server.Url, ApiKey = apiKey };

  [Fact]
  public async Task ChatAnswersOrReportsTheServersError()
  {
    var context = Context();
    var result = await context.Chat(@"Hello C:\temp\new");
    var refused = await Context("wrong-key").Chat("Hello");

    Assert.True(result.Succes);
    // Two messages went out, system prompt and question, and the answer was then appended to the
    // history.
    Assert.Equal(["Be brief", @"Hello C:\temp\new", @"You said: Hello C:\temp\new (2 messages, 0 images (0 bytes))"], context.ToList());
    Assert.False(refused.Succes);
    Assert.Equal("invalid or missing api key", refused.Error);
  }

  [Fact]
  public async Task StreamChatReadsServerSentEvents()
  {
    var context = Context();
    var chunks = new List<string>();
    var result = await context.StreamChat("Tell me more", chunks.Add);

    Assert.True(chunks.Count > 1);
    Assert.Equal(result.Data, string.Concat(chunks));
    Assert.Equal(result.Data, context.ToList().Last());

    // A null chunk callback is accepted, and the refused stream reports failure with an Error
    // containing the server's message.
    var refused = await Context("wrong-key").StreamChat("Hello", null);
    Assert.False(refused.Succes);
    Assert.Contains("invalid or missing api key", refused.Error);
  }

  [Fact]
  public async Task EmbeddingsComeFromTheEmbeddingsModelOrReportTheError()
  {
    var context = Context();
    context.EmbeddingsModel = "nomic-embed-text";
    var result = await context.Embeddings("some text");
    var withChatModel = await Context().Embeddings("some text");

    Assert.True(result.Succes);
    Assert.Equal(16, result.Data!.Embedding.Length);
    Assert.False(withChatModel.Succes);
    Assert.Equal("model \"llama3.2\" does not support embedding", withChatModel.Error);
  }

  [Fact]
  public async Task FileContentGoesOutWithTheNextChat()
  {
    var context = Context();
    context.AddUserMessageFileContent("notes.txt", "alpha beta");

    var result = await context.Chat("Summarize");

    // Three messages went out: system prompt, file content and Summarize, and the server echoes
    // them as one text.
    Assert.Contains("\"notes.txt\":\n\nalpha beta Summarize (3 messages", result.Data);
  }
}
