/*
 * Holds one model entry read from JSON, with the "object" key mapped to ObjectType.
 */
namespace QuaraNo.Common.OpenLlm.OpenAI
{
	public class OpenAIModel
	{
		public string id { get; set; } = null!;
		[Newtonsoft.Json.JsonProperty("object")]
		public string ObjectType { get; set; } = null!;
		public int created { get; set; }
		public string owned_by { get; set; } = null!;
	}
}
