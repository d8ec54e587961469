/*
 * Deserialization target for a model-list reply: its object type, the list of models and an
 * untyped error value.
 */
using System.Collections.Generic;

namespace QuaraNo.Common.OpenLlm.OpenAI
{
	public class OpenAIModelResponse
	{
		[Newtonsoft.Json.JsonProperty("object")]
		public string ObjectType { get; set; } = null!;
		public List<OpenAIModel> data { get; set; } = null!;
		public object error { get; set; } = null!;
	}
}
