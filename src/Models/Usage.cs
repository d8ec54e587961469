/*
 * Token counts for the prompt, the completion and the total, held as plain integers.
 */
namespace QuaraNo.Common.OpenLlm;

public class Usage
{
    public int prompt_tokens { get; set; }
    public int completion_tokens { get; set; }
    public int total_tokens { get; set; }
}
