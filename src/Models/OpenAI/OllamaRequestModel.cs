/*
 * Builds the request body for a chat call from the model, the messages, the flags, the tools and
 * the generation options. It is serialized with Newtonsoft, so prompt, system and template are
 * left out of the payload.
 */
using Newtonsoft.Json;

namespace QuaraNo.Common.OpenLlm.OpenAI;

public class OllamaRequestModel
{
    public string? model { get; set; }
    [JsonIgnore]
    public string? prompt { get; set; }
    public bool? stream { get; set; }
    public bool? think { get; set; }

    /// <summary>
    /// Taken from the first message with the system role. Reading it needs messages to be non-null,
    /// because FirstOrDefault runs on that list directly.
    /// </summary>
    [JsonIgnore]
    public string? system => this.messages.FirstOrDefault(m => m.role == "system")?.content;

    public bool? raw { get; set; }
    public List<int>? context { get; set; }

    public string format { get; set; } = "json";

    public List<Chat> messages { get; set; }

    [JsonIgnore]
    public string? template { get; set; }

    /// <summary>
    /// Always created, so every request carries a temperature of 0.5 unless it is changed.
    /// </summary>
    public Options options { get; set; } = new Options();

    public virtual List<OllamaChatTools>? tools { get; set; }



    public class Options
    {
        public float? temperature { get; set; } = 0.5f;

        [JsonProperty("num_ctx")]
        public int? MaximumContextSize { get; set; }

        [JsonProperty("num_predict")]
        public int? NumberOfPredictions { get; set; }
    }
}
