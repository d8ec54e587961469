/*
 * A role and content pair, the form a message takes inside a response choice.
 */
namespace QuaraNo.Common.OpenLlm.OpenAI;

public class Message
{
    public string? role { get; set; }
    public string? content { get; set; }
}
