/*
 * Wraps the outcome of a call: a success flag, error text, typed data and a redirect.
 */
namespace QuaraNo.Common.OpenLlm;

public class ResultModel<T>
{
    public bool? Succes { get; set; }

    public string? Error { get; set; }

    public T? Data { get; set; }

    public string? Redirect { get; set; }
}
