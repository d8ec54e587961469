/*
 * A result type with one optional, lower-case message property.
 */
namespace QuaraNo.Common.OpenLlm.OpenAI.Models.Results;

public class OllamaChatResponse
{
    public Message? message { get; set; }
}
