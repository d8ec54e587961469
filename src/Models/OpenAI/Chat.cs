/*
 * Carries one chat message: its role, its text content and an optional list of image strings.
 */
#nullable disable

namespace QuaraNo.Common.OpenLlm.OpenAI;

public class Chat
{
    public string? role { get; set; }
    public string? content { get; set; }
    public List<string>? images { get; set; }
}
