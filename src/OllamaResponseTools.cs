/*
 * Holds tool calls, each a tool name plus string-keyed string inputs.
 */
namespace QuaraNo.Common.OpenLlm.Ollama
{
    public class OllamaResponseTools
    {
        public Tools[]? tools { get; set; }
    }

    public class Tools
    {
        public string? tool { get; set; }

        public Dictionary<string, string>? tool_input { get; set; }
    }
}
