/*
 * Holds one embedding vector, read from the JSON key embedding, with its Source text.
 */
using Newtonsoft.Json;

namespace QuaraNo.Common.OpenLlm;

public class ChatEmbeddings
{
    [JsonProperty("embedding")]
    public float[] Embedding { get; set; }
    public string Source { get; set; }
}
