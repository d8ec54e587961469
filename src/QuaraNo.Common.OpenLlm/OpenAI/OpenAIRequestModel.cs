/*
 * Request body for chat completions, made of the model name, an optional temperature and stream
 * flag, and the ordered message history, with role constants that label each message.
 */
using System.Collections.Generic;

namespace QuaraNo.Common.OpenLlm.OpenAI
{
	public class OpenAIRequestModel
	{
		public const string RoleSystem = "system";
		public const string RoleUser = "user";
		public const string RoleAssistant = "assistant";

		public string model { get; set; } = "gpt-3.5-turbo";
		public float? temperature { get; set; }
		public List<Chat> messages { get; set; } = default!;
		public bool? stream { get; set; } = default;
	}
}
