/*
 * Adds embeddings to OpenAiChatContext. It posts the text to /v1/embeddings, using EmbeddingsModel
 * or else LanguageModel, with SetAuthorization applied. An error message in the answer becomes a
 * failed ResultModel; otherwise the first data entry is parsed into ChatEmbeddings.
 */
using Newtonsoft.Json;

namespace QuaraNo.Common.OpenLlm.OpenAI
{
	public partial class OpenAiChatContext
	{
		public const string ApiV1Embeddings = "/v1/embeddings";
		public virtual string? EmbeddingsModel { get; set; }

		public virtual async Task<ResultModel<ChatEmbeddings>> Embeddings(string text, CancellationToken cancellationToken)
		{
			var response = await Client.PostJson<dynamic>(ApiV1Embeddings, new { model = EmbeddingsModel ?? LanguageModel, input = text }, SetAuthorization, cancellationToken);
			if (response.error?.message?.ToString() is string error)
			{
				return new ResultModel<ChatEmbeddings> { Error = error, Succes = false };
			}
			return new ResultModel<ChatEmbeddings> { Data = JsonConvert.DeserializeObject<ChatEmbeddings>(response.data[0].ToString()), Succes = true };
		}
	}
}
