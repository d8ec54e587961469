/*
 * Holds one chat conversation with an Ollama server and sends it over HTTP through a lazily built
 * client. The first read of Current creates both the HTTP client and the request model, seeding it
 * with the model name, registered tools, sampling options and an optional system message. Chat,
 * streaming and JSON calls append the user turn, post the whole message list to the chat endpoint,
 * gather streamed content chunks into a buffer, then append that text as the assistant turn. Clear
 * drops the conversation so the next access starts over. FetchModelInfo reads context and
 * embedding sizes from the server's model metadata.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QuaraNo.Common.Collections;
using QuaraNo.Common.Convert;
using QuaraNo.Common.IO;
using QuaraNo.Common.OpenLlm.OpenAI;
using QuaraNo.Common.OpenLlm.OpenAI.Models;
using QuaraNo.Common.OpenLlm.OpenAI.Models.Results;
using QuaraNo.Common.WebClient;

namespace QuaraNo.Common.OpenLlm.Ollama;

public class OllamaChatContext : IChatContext
{
  /// <summary>
  /// Both the streaming and the JSON chat paths post to this endpoint.
  /// </summary>
  public const string ApiGenerate = "/api/chat";
  public const string ApiEmbeddings = "/api/embeddings";
  public virtual float Temperature { get; set; } = 0.3f;
  /// <summary>
  /// A null value leaves the option out of the request; the default of -1 is sent as is.
  /// </summary>
  public virtual int? NumberOfPredictions { get; set; } = -1;
  /// <summary>
  /// This is applied to both client timeouts when the client is built, so changing it has no effect
  /// until the next conversation starts.
  /// </summary>
  protected virtual int TimeOutInSeconds { get; set; } = 300;


  public OllamaChatContext()
  {
  }

  public OllamaChatContext(int timeOutInSeconds)
  {
    TimeOutInSeconds = timeOutInSeconds;
  }

  public virtual string? BaseUrl { get; set; }
  public virtual string? ApiKey { get; set; }
  public virtual String? LanguageModel { get; set; }
  public virtual String? EmbeddingsModel { get; set; }
  public virtual int? EmbeddingsMaxTokens { get; set; }
  public virtual String? SystemPrompt { get; set; }
  public virtual int? ContextSize { get; set; }

  /// <summary>
  /// Null means no conversation exists yet; the Current getter fills it on demand.
  /// </summary>
  protected OllamaRequestModel? _Current { get; set; }
  /// <summary>
  /// This is assigned only inside the Current getter, which is why Client reads Current first.
  /// </summary>
  protected WebClientHelper? _Client { get; set; }

  public virtual void Clear()
  {
    _Current = null;
  }

  protected virtual WebClientHelper Client
  {
    get
    {
      _ = Current; // initial client generation!
      return _Client!;
    }
  }

  /// <summary>
  /// The count includes the system message when a system prompt was set.
  /// </summary>
  public virtual int MessageCount => Current.messages.Count;

  public virtual OllamaModelInfoCapabilities LanguageModelInfo { get; protected set; }
  public virtual OllamaModelInfoCapabilities EmbeddingModelInfo { get; protected set; }
  /// <summary>
  /// Reading Current here starts the conversation if none exists, and GetModelInfo does the same
  /// through Client. The context length found is stored in MaximumContextSize only when that value
  /// is still unset, so an explicit ContextSize given earlier wins.
  /// </summary>
  public virtual async Task FetchModelInfo()
  {
    if (this.LanguageModel != null)
    {
      var info = await GetModelInfo<OllamaModelInfoCapabilities>(this.LanguageModel);
      if (info.ModelInfo != null)
      {
        if (info.Capabilities.Contains(OllamaModelInfoCapabilities.CapabilityOptions.completion))
        {
          // Metadata keys carry the model family as a prefix, so for family "llama" the lookup is
          // "llama.context_length".
          var contextLength = info.ModelInfo.GetValueOrDefault(info.Details.Family + ".context_length");
          if (contextLength != null)
          {
            ContextSize = ConvertValue.To<int>(contextLength);
            // set max context length
            if (!Current.options.MaximumContextSize.HasValue)
            {
              Current.options.MaximumContextSize = ContextSize;
            }
          }
        }
      }

      LanguageModelInfo = info;
    }
    if (this.EmbeddingsModel != null)
    {
      var info = await GetModelInfo<OllamaModelInfoCapabilities>(this.EmbeddingsModel);
      if (info.ModelInfo != null)
      {
        if (info.Capabilities.Contains(OllamaModelInfoCapabilities.CapabilityOptions.embedding))
        {
          // Same prefix scheme as above, for example "bert.embedding_length" when the family is
          // "bert".
          var embeddingLength = info.ModelInfo.GetValueOrDefault(info.Details.Family + ".embedding_length");
          if (embeddingLength != null)
          {
            EmbeddingsMaxTokens = ConvertValue.To<int>(embeddingLength);
          }
        }
      }

      EmbeddingModelInfo = info;
    }
  }

  /// <summary>
  /// Builds a function tool from the method's name, its DisplayAttribute description and one schema
  /// property per parameter. When the method has no parameters, the parameters object is left null.
  /// Tools are not checked for duplicate names.
  /// </summary>
  public virtual void RegisterTool(MethodInfo methodInfo)
  {
    var tool = new OllamaChatTools() { type = "function" };
    tool.function = new()
    {
      name = methodInfo.Name,
      description = methodInfo.GetCustomAttribute<DisplayAttribute>()?.Description,
      parameters = methodInfo.GetParameters() is ParameterInfo[] parameters && parameters.Length > 0 ? new()
      {
        type = "object",
        properties = parameters.ToDictionary(k => k.Name!, v => new OllamaChatFunctionParameterPropertyTool() { type = GetSchemaType(v.ParameterType), description = v.GetCustomAttribute<DisplayAttribute>()?.Description })
      } : null
    };
    (Tools ??= []).Add(tool);
  }
  protected virtual List<OllamaChatTools>? Tools { get; set; }

  /// <summary>JSON schema type of a tool parameter</summary>
  protected virtual string GetSchemaType(Type type) => Type.GetTypeCode(Nullable.GetUnderlyingType(type) ?? type) switch
  {
    TypeCode.Boolean => "boolean",
    TypeCode.Byte or TypeCode.SByte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Int64 or TypeCode.UInt64 => "integer",
    TypeCode.Single or TypeCode.Double or TypeCode.Decimal => "number",
    TypeCode.Object => typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ? "array" : "object",
    _ => "string",
  };

  protected virtual WebClientHelper CreateClient(string baseUrl)
  {
    return new WebClientHelper(null, new Uri(this.BaseUrl!))
    {
      DefaultRequestTimeout = TimeOutInSeconds,
      CancellationRequestTimeout = TimeOutInSeconds,
      UseCancellationTimeoutOnSend = false

    };
  }

  protected virtual OllamaRequestModel Current
  {
    get
    {
      if (_Current == null)
      {
        // The client is rebuilt each time the conversation is recreated after Clear.
        _Client = CreateClient(BaseUrl!);

        this._Current = new OllamaRequestModel()
        {
          model = LanguageModel!,
          messages = [],
          tools = Tools
        };
        if (NumberOfPredictions is int numberOfPredictions)
        {
          (_Current.options ??= new()).NumberOfPredictions = numberOfPredictions;
        }
        // A temperature of zero or less is not sent, so the server applies its own default.
        if (Temperature > 0)
        {
          (_Current.options ??= new()).temperature = Temperature;
        }
        if (ContextSize is int contextSize && contextSize > 0)
        {
          (_Current.options ??= new()).MaximumContextSize = ContextSize;
        }

        if (!string.IsNullOrEmpty(SystemPrompt))
        {
          _Current.messages.Add(new Chat() { role = "system", content = SystemPrompt });
        }

      }
      return _Current;
    }
  }

  public async virtual Task<string> GetModelInfo()
  {
    // Returns the raw response text of the show endpoint for the language model.
    return await Client.PostJson("/api/show", new { name = LanguageModel }, SetAuthorization);
  }

  public virtual async Task<T> GetModelInfo<T>()
  {
    return await GetModelInfo<T>(LanguageModel!);
  }

  public async virtual Task<T> GetModelInfo<T>(string model)
  {
    // Fails early on a null or empty model name, before any request goes out.
    if (string.IsNullOrEmpty(model)) throw new ArgumentException(nameof(model));
    return await Client.PostJson<T>("/api/show", new { name = model }, SetAuthorization);
  }

  /// <summary>
  /// Adds a user turn without images and without sending anything.
  /// </summary>
  public virtual void AddHistory(string prompt)
  {
    Current.messages.Add(new Chat() { role = "user", content = prompt });
  }

  protected virtual void AddUserMessage(string prompt)
  {
    AddUserMessage(prompt, null);
  }

  protected virtual void AddUserMessage(string prompt, List<FileInfo>? imageFiles)
  {
    // Each image file is sent inline as base64 text in the message.
    Current.messages.Add(new Chat() { role = "user", images = imageFiles?.Select((f) => f.ReadAllBase64())?.ToList(), content = prompt });
  }

  protected virtual void AddAssistantMessage(string prompt)
  {
    Current.messages.Add(new Chat() { role = "assistant", content = prompt });
  }

  /// <summary>
  /// This runs as a callback on each outgoing request, and the bearer header is added only when an
  /// API key is set.
  /// </summary>
  protected virtual void SetAuthorization(HttpRequestMessage message)
  {
    if (!string.IsNullOrEmpty(ApiKey))
    {
      message.Headers.Add("Authorization", $"Bearer {ApiKey}");
    }
  }
  public async virtual Task<ResultModel<string>> StreamChat(string message, Action<string> onOutput)
  {
    return await StreamChat(true, message, onOutput);
  }
  public async virtual Task<ResultModel<string>> StreamChat(bool stream, string message, Action<string> onOutput)
  {
    return await StreamChat(stream, message, onOutput, CancellationToken.None);
  }

  public async virtual Task<ResultModel<string>> StreamChat(bool stream, string message, Action<string> onOutput, CancellationToken cancellationToken)
  {
    return await StreamChat(stream, message, null, onOutput, cancellationToken);
  }
  /// <summary>
  /// The user turn is added before the request, so it stays in the history even if the post throws.
  /// Format is reset to null because Current is shared across calls and ChatJson leaves it set to
  /// "json". An assistant turn is added only when some content came back, and the result is always
  /// marked successful.
  /// </summary>
  public async virtual Task<ResultModel<string>> StreamChat(bool stream, string message, List<FileInfo>? imageFiles, Action<string> onOutput, CancellationToken cancellationToken)
  {
    var cache = new StringBuilder();
    AddUserMessage(message, imageFiles);
    Current.stream = stream;
    Current.format = null;
    // Each line the server sends is handled on its own. With stream false, the single response
    // body goes through the same handler.
    await Client.PostJsonEventStreamRaw(ApiGenerate, Current, cancellationToken, SetAuthorization, message => HandleChatStreamJson(message, cache, onOutput));
    var resultMessage = cache.ToString();
    if (!string.IsNullOrEmpty(resultMessage))
    {
      AddAssistantMessage(resultMessage);
    }
    return new ResultModel<string>() { Data = resultMessage, Succes = true };
  }

  protected virtual void HandleChatStreamJson(string message, StringBuilder cache, Action<string>? onOutput)
  {
    // Blank lines and lines that do not start with a JSON object are skipped.
    if (string.IsNullOrEmpty(message)) return;
    if (!message.StartsWith("{")) return;
    var responseMessage = JsonConvert.DeserializeObject<OllamaChatResponse>(message)
      ?.message
      ?.content;
    // Chunks without content, such as a final status object, add nothing to the buffer or the
    // callback.
    if (string.IsNullOrEmpty(responseMessage)) return;
    var unescapedResponseMessage = UnescapeResponse(responseMessage);
    cache.Append(unescapedResponseMessage);
    onOutput?.Invoke(unescapedResponseMessage);
  }

  /// <summary>
  /// Reads the "response" property of each JSON line instead of message.content, and otherwise
  /// collects text the same way as HandleChatStreamJson.
  /// </summary>
  protected virtual void HandleStreamNsJson(string message, StringBuilder cache, Action<string>? onOutput)
  {
    if (string.IsNullOrEmpty(message)) return;
    if (!message.StartsWith("{")) return;
    var obj = JsonConvert.DeserializeObject<dynamic>(message);
    var responseMessage = obj.response.ToString();
    var unescapedResponseMessage = UnescapeResponse(responseMessage) as string;
    if (unescapedResponseMessage is not null)
    {
      cache.Append(unescapedResponseMessage);
      onOutput?.Invoke(unescapedResponseMessage);
    }
  }

  public async virtual Task<ResultModel<string>> Chat(string message)
  {
    // Sends without streaming and without an output callback, so the text is available only in the
    // result.
    return await StreamChat(false, message, null, CancellationToken.None);
  }

  public async virtual Task<ResultModel<string>> Chat(string message, CancellationToken cancellationToken)
  {
    return await StreamChat(false, message, null, cancellationToken);
  }

  public async virtual Task<ResultModel<string>> ChatJson(string message)
  {
    return await ChatJson(message, null, CancellationToken.None);
  }

  public async virtual Task<ResultModel<string>> ChatJson(string message, CancellationToken cancellationToken)
  {
    return await ChatJson(message, null, cancellationToken);
  }

  public async virtual Task<ResultModel<string>> ChatJson(string message, Action<string>? onOutput, CancellationToken cancellationToken)
  {
    return await ChatJson(message, onOutput, null, cancellationToken);
  }
  public async virtual Task<ResultModel<string>> ChatJson(string message, Action<string>? onOutput, List<FileInfo>? imageFiles, CancellationToken cancellationToken)
  {
    // Both branches end in the same user-message method; the first one simply passes no images.
    if (imageFiles.IsEmpty())
    {
      AddUserMessage(message);
    }
    else
    {
      AddUserMessage(message, imageFiles);
    }
    var cache = new StringBuilder();
    Current.stream = false;
    // JSON mode stays on the shared request until a later StreamChat call resets it.
    Current.format = "json";


    await Client.PostJsonEventStreamRaw(OllamaChatContext.ApiGenerate, Current, cancellationToken, SetAuthorization, message => HandleChatStreamJson(message, cache, onOutput));
    var resultMessage = cache.ToString();
    if (!string.IsNullOrEmpty(resultMessage))
    {
      AddAssistantMessage(resultMessage);
    }
    return new ResultModel<string>() { Data = resultMessage, Succes = true };
  }

  /// <summary>
  /// Returns the text unchanged, so subclasses can override it to post-process each chunk.
  /// </summary>
  protected virtual string UnescapeResponse(string responseMessage)
  {
    return responseMessage; // the JSON parser has already unescaped it
  }

  protected virtual async Task<object> PostChatCompletion(WebClientHelper client, OllamaRequestModel model)
  {
    return await client.PostJson<object>(ApiGenerate, model);
  }

  public virtual List<string> ToList()
  {
    // Lists the content of every turn in order, including the system message.
    return Current.messages.Select(m => m.content).ToList();
  }

  public async virtual Task<ResultModel<ChatEmbeddings>> Embeddings(string text)
  {
    return await Embeddings(text, CancellationToken.None);
  }
  public async virtual Task<ResultModel<ChatEmbeddings>> Embeddings(string text, CancellationToken cancellationToken)
  {
    // Falls back to the language model when no embeddings model is set. This request is not added
    // to the chat history.
    var response = await Client.PostJson<dynamic>(ApiEmbeddings, new { model = this.EmbeddingsModel ?? this.LanguageModel, prompt = text, options = new { temperature = this.Temperature } }, this.SetAuthorization, cancellationToken);
    var result = new ResultModel<ChatEmbeddings>();
    // An error object in the response marks the result as failed. Otherwise the whole response
    // text is deserialized as embeddings.
    if (response.error?.message?.ToString() is string errormessage)
    {
      result.Error = errormessage;
      result.Succes = false;
    }
    else
    {
      result.Data = JsonConvert.DeserializeObject<ChatEmbeddings>(response.ToString());
      result.Succes = true;
    }
    return result;
  }
  public virtual void AddUserMessageFileContent(string filename, string fileContent)
  {
    // Wraps the content in a user turn whose text names the file before the content.
    Current.messages.Add(new Chat() { role = "user", content = $"Here you have the content of file \"{filename}\":\n\n{fileContent}" });
  }

  public virtual void AddUserMessageFileContentWithMessage(string prefixMessage, string fileContent)
  {
    // The prefix and the content are separated by a blank line in a single user turn.
    Current.messages.Add(new Chat() { role = "user", content = $"{prefixMessage}\n\n{fileContent}" });
  }
}
