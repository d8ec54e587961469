/*
 * Describes callable tools as nested objects: a tool holds a function, the function holds a
 * parameter block, and that block maps each parameter name to its property and lists the required
 * names. The defaults make the tool a function, the parameter block an object and each property a
 * string.
 */
using System.Text.Json.Serialization;

namespace QuaraNo.Common.OpenLlm.OpenAI;

public class OllamaChatTools
{
    public string type { get; set; } = "function";

    public OllamaChatFunctionTool? function { get; set; }
}



public class OllamaChatFunctionTool
{
    public string? name { get; set; }
    public string? description { get; set; }
    public OllamaChatFunctionParametersTool? parameters { get; set; }
}



public class OllamaChatFunctionParametersTool
{
    public string type { get; set; } = "object";

    public Dictionary<string, OllamaChatFunctionParameterPropertyTool>? properties { get; set; }

    public List<string>? required { get; set; }
}



public class OllamaChatFunctionParameterPropertyTool
{
    public string type { get; set; } = "string";
    public string? description { get; set; }

    /// <summary>
    /// Both attributes map this member to the JSON key enum, so either serializer writes the same
    /// name.
    /// </summary>
    [JsonPropertyName("enum")]
    [Newtonsoft.Json.JsonProperty("enum")]
    public List<string>? enumValues { get; set; }
}
