/*
 * Keeps one running conversation with an OpenAI-style chat completions endpoint and sends the
 * whole history on each turn. The request model holding that history is built lazily, together
 * with the HTTP client, on first access, so the base URL, model, temperature and system prompt are
 * read only at that point. Chat and StreamChat each append the user message, post the full history
 * and append the reply as assistant messages, so later turns see earlier ones. When an API key is
 * set, it goes out as a bearer header on each chat request.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraNo.Common.IO;
using QuaraNo.Common.WebClient;

using Formatting = Newtonsoft.Json.Formatting;

namespace QuaraNo.Common.OpenLlm.OpenAI
{
	public partial class OpenAiChatContext : IChatContext
	{
		public const string ApiV1ChatCompletion = "/v1/chat/completions";
		/// <summary>
		/// Read only when the conversation is first built, so changing it afterwards doesn't move
		/// an existing client.
		/// </summary>
		public virtual string BaseUrl { get; set; } = "https://api.openai.com";
		public virtual float Temperature { get; protected set; } = 1;
		public virtual string LanguageModel { get; protected set; } = default!;
		public virtual string? SystemPrompt { get; protected set; }
		public virtual string? ApiKey { get; set; }
		public int? EmbeddingsMaxTokens { get; set; }
		public int? ContextSize { get; set; }


		/// <summary>
		/// Parameterless form, with the default model name, no system prompt and temperature 1.
		/// </summary>
		public OpenAiChatContext() : this("gpt-4-1106-preview", null, 1)
		{

		}

		public OpenAiChatContext(string languageModel, string? systemPrompt, float temperature)
		{
			// The ! only silences nullable warnings, and a null system prompt just means no system
			// message is added later.
			LanguageModel = languageModel!;
			Temperature = temperature;
			SystemPrompt = systemPrompt!;
		}


		/// <summary>
		/// Null until Current is first read, which sets this and _client together.
		/// </summary>
		protected OpenAIRequestModel? _current { get; set; }
		protected WebClientHelper? _client { get; set; }
		protected virtual WebClientHelper Client
		{
			get
			{
				// Reading Current is what creates _client, so this line must stay before the
				// return or the client would be null.
				_ = Current;
				return _client!;
			}
		}

		protected virtual OpenAIRequestModel Current
		{
			get
			{
				if (_current == null)
				{
					// The client takes BaseUrl as it is now, and later changes to BaseUrl,
					// LanguageModel, Temperature or SystemPrompt reach neither the client nor the
					// request.
					_client = new WebClientHelper(null, new Uri(BaseUrl));
					_current = new OpenAIRequestModel
					{
						model = LanguageModel,
						messages = new List<Chat>(),
						temperature = Temperature
					};

					// A null or empty prompt skips the system message, so the history starts with
					// the first user message.
					if (!string.IsNullOrEmpty(SystemPrompt))
					{
						_current.messages.Add(new Chat { role = OpenAIRequestModel.RoleSystem, content = SystemPrompt });
					}
				}
				return _current!;
			}
		}


		protected virtual void AddUserMessage(string prompt)
		{
			Current.messages.Add(new Chat { role = OpenAIRequestModel.RoleUser, content = prompt });
		}

		protected virtual void AddAssistantMessage(string prompt)
		{
			Current.messages.Add(new Chat { role = OpenAIRequestModel.RoleAssistant, content = prompt });
		}


		public virtual async Task<ResultModel<string>> StreamChat(string message, Action<string>? onOutput)
		{
			// The user message stays in the history even if the request fails.
			AddUserMessage(message);
			StringBuilder cache = new();
			string? error = null;
			// The request object is shared between calls, so the flag must be set on each call,
			// and Chat sets it back to false.
			Current.stream = true;
			await Client.PostEventStream(ApiV1ChatCompletion, Current, CancellationToken.None, SetAuthorization, (state, o) => 
			{
				// Only exceptions are recorded, and the last one's message becomes the result's
				// error.
				if (state == WebClientHelper.SseStateChange.ErrorOcurred)
				{
					if (o is Exception ex)
					{
						Console.Error.WriteLine(ex.Message + "\n" + ex.StackTrace);
						error = ex.Message;
					}
				}
			}, (eventType, message) => 
			{
				// Empty data, events other than messages and payloads that don't start like a JSON
				// object are ignored.
				if(string.IsNullOrEmpty(message)) return;
				if(eventType != WebClientHelper.SseEventTypes.Message) return;
				if(!message.StartsWith("{")) return;
				var response = JsonConvert.DeserializeObject<dynamic>(message);
				// Partial text arrives in choices[].delta.content and is appended in arrival
				// order, so chunks "Hel" then "lo" give "Hello" in the cache and "Hel", "lo"
				// through onOutput.
				foreach (var choice in response.choices)
				{
					if(choice?.delta?.content?.ToString() is string content)
					{
						var text = UnescapeResponse(content);
						cache.Append(text);
						onOutput?.Invoke(text);
					}
				}
			}, false);

			var resultData = cache.ToString();
			// Only a non-empty reply is stored, as a single assistant message, keeping the history
			// ready for the next turn.
			if (!string.IsNullOrEmpty(resultData))
			{
				AddAssistantMessage(resultData);
			}

			// Success only means no exception was reported, even when no text arrived.
			return new ResultModel<string>
			{
				Data = resultData,
				Error = error,
				Succes = error == null,
			};
		}


		public virtual async Task<ResultModel<string>> Chat(string message)
		{
			return await Chat(message, CancellationToken.None);
		}

		public virtual async Task<ResultModel<string>> Chat(string message, CancellationToken cancellationToken)
		{
			AddUserMessage(message);
			Current.stream = false;
			// A reply carrying an error object returns before choices are read, which leaves the
			// user message in the history without an answer.
			dynamic response = await PostChatCompletion(Client, Current, cancellationToken);
			string? error = response.error?.message?.ToString();
			if(error != null)
			{
				return new ResultModel<string> { Error = error, Succes = false };
			}

			return GetResponse(response);
		}


		protected virtual ResultModel<string> GetResponse(dynamic response)
		{
			var result = new ResultModel<string> { Data = string.Empty };
			foreach (var choice in response.choices)
			{
				if(choice?.message?.content?.ToString() is string content)
				{
					string message = UnescapeResponse(content);
					AddAssistantMessage(message);
					// Each choice gets a leading newline and its own assistant message, so one
					// choice "Hi" gives Data "\nHi" and choices "A" and "B" give "\nA\nB".
					result.Data += "\n" + message;
				}
			}
			// A choice with empty content still adds "\n", which counts as success.
			result.Succes = !string.IsNullOrEmpty(result.Data);
			return result;
		}


		/// <summary>
		/// Override point for reply text, used by both the streaming and the non-streaming paths.
		/// </summary>
		protected virtual string UnescapeResponse(string responseMessage)
		{
			return responseMessage; // the JSON parser has already unescaped it
		}


		protected virtual async Task<dynamic> PostChatCompletion(WebClientHelper client, OpenAIRequestModel model)
		{
			return await PostChatCompletion(client, model, CancellationToken.None);
		}

		protected virtual async Task<dynamic> PostChatCompletion(WebClientHelper client, OpenAIRequestModel model, CancellationToken cancellationToken)
		{
			return await client.PostJson<dynamic>(ApiV1ChatCompletion, model, r =>
			{
				SetAuthorization(r);
			}, cancellationToken);
		}


		protected virtual void SetAuthorization(HttpRequestMessage requestMessage)
		{
			// Without a key no header is added.
			if (!string.IsNullOrEmpty(ApiKey))
			{
				requestMessage.Headers.Add("Authorization", $"Bearer {ApiKey}");
			}
		}



		public virtual List<string> ToList()
		{
			// Returns only the message texts in order, including the system prompt when present,
			// and drops the roles.
			return Current.messages.Select(m => m.content).ToList();
		}

		public virtual async Task<ResultModel<ChatEmbeddings>> Embeddings(string text)
		{
			return await Embeddings(text, CancellationToken.None);
		}


		public virtual void AddUserMessageFileContent(string filename, string fileContent)
		{
			// Queues the file as a user message without sending anything; it goes out with the
			// next Chat or StreamChat call.
			Current.messages.Add(new Chat { role = OpenAIRequestModel.RoleUser, content = $"Here you have the content of file \"{filename}\":\n\n{fileContent}" });
		}
	}
}
