/*
 * One response choice, with its index, the returned message and the finish reason.
 */
namespace QuaraNo.Common.OpenLlm.OpenAI;

public class Choices
{
    public int index { get; set; }
    public Message? message { get; set; }
    public string? finish_reason { get; set; }
}
