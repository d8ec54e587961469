/*
 * Wraps an HttpClient for JSON POST requests to paths under one base address. Every call goes
 * through Post. Post serializes the body without null properties, lets the caller prepare the
 * request (for headers such as authorization), sends it reading only the headers first, and hands
 * the open response to a callback. PostJson reads the body as text or typed JSON,
 * PostJsonEventStreamRaw hands on each line, and PostEventStream groups those lines into
 * server-sent events. Two timeouts apply: the HttpClient's own, and an optional per-request
 * cancellation that starts either before or after sending.
 */
using System.Text;
using Newtonsoft.Json;

namespace QuaraNo.Common.WebClient;

public class WebClientHelper
{
  public enum SseStateChange { ErrorOcurred }
  public enum SseEventTypes { Message }

  protected virtual HttpClient Client { get; }
  protected virtual JsonSerializerSettings JsonSettings { get; } = new() { NullValueHandling = NullValueHandling.Ignore };

  public WebClientHelper(HttpClient? client, Uri baseAddress)
  {
    Client = client ?? new HttpClient();
    // A passed-in client is changed for all its users, and HttpClient throws if it has already
    // sent a request when BaseAddress is set.
    Client.BaseAddress = baseAddress;
  }

  /// <summary>Timeout of a whole request in seconds</summary>
  public virtual int DefaultRequestTimeout
  {
    // The cast drops fractions, so 2.5 seconds reads as 2.
    get => (int)Client.Timeout.TotalSeconds;
    set => Client.Timeout = TimeSpan.FromSeconds(value);
  }

  /// <summary>Seconds after which reading an answer is cancelled, 0 for none</summary>
  public virtual int CancellationRequestTimeout { get; set; }

  /// <summary>Whether the CancellationRequestTimeout also covers sending the request</summary>
  public virtual bool UseCancellationTimeoutOnSend { get; set; }

  public virtual async Task<T> PostJson<T>(string path, object body, Action<HttpRequestMessage>? prepare = null, CancellationToken cancellationToken = default)
  {
    // There is no status check here, so an error answer's body is parsed too; callers such as
    // Embeddings read its error field.
    return JsonConvert.DeserializeObject<T>(await PostJson(path, body, prepare, cancellationToken))!;
  }

  public virtual async Task<string> PostJson(string path, object body, Action<HttpRequestMessage>? prepare, CancellationToken cancellationToken = default)
  {
    var result = string.Empty;
    // Post disposes the response when it returns, so the body has to be read inside the callback,
    // and the captured variable carries it out.
    await Post(path, body, prepare, cancellationToken, async (response, token) => result = await response.Content.ReadAsStringAsync(token));
    return result;
  }

  public virtual async Task PostJsonEventStreamRaw(string path, object body, CancellationToken cancellationToken, Action<HttpRequestMessage>? prepare, Action<string> onLine)
  {
    await Post(path, body, prepare, cancellationToken, async (response, token) =>
    {
      // Unlike PostJson, a failure status throws here, with the server's body as the message and
      // its status code attached.
      if (!response.IsSuccessStatusCode)
      {
        throw new HttpRequestException(await response.Content.ReadAsStringAsync(token), null, response.StatusCode);
      }
      await ReadLines(response, token, onLine);
    });
  }

  /// <summary>POST and read the answer as server-sent events</summary>
  /// <param name="throwOnError">throw a failure instead of reporting it to onStateChange</param>
  public virtual async Task PostEventStream(string path, object body, CancellationToken cancellationToken, Action<HttpRequestMessage>? prepare,
    Action<SseStateChange, object?> onStateChange, Action<SseEventTypes, string> onEvent, bool throwOnError)
  {
    try
    {
      var data = new StringBuilder();
      await PostJsonEventStreamRaw(path, body, cancellationToken, prepare, line =>
      {
        if (line.StartsWith("data:"))
        {
          // Several data lines of one event join with newlines; "data: x" and "data:x" both give x
          // because leading whitespace after the colon is trimmed.
          data.Append(data.Length > 0 ? "\n" : "").Append(line[5..].TrimStart());
        }
        else if (line.Length == 0 && data.Length > 0)
        {
          // A blank line ends an event. Blank lines with no data before them are ignored, as are
          // lines such as event: or id:.
          onEvent(SseEventTypes.Message, data.ToString());
          data.Clear();
        }
      });
      // A stream that ends without a closing blank line still delivers its last event.
      if (data.Length > 0) onEvent(SseEventTypes.Message, data.ToString());
    }
    catch (Exception ex) when (!throwOnError)
    {
      // With throwOnError false, every failure lands here instead of throwing: an HTTP error,
      // cancellation, or an exception from onEvent.
      onStateChange(SseStateChange.ErrorOcurred, ex);
    }
  }

  protected virtual async Task ReadLines(HttpResponseMessage response, CancellationToken cancellationToken, Action<string> onLine)
  {
    using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
    // ReadLineAsync gives null at the end of the stream, which ends the loop; lines come without
    // their line breaks.
    while (await reader.ReadLineAsync(cancellationToken) is string line)
    {
      onLine(line);
    }
  }

  protected virtual async Task Post(string path, object body, Action<HttpRequestMessage>? prepare, CancellationToken cancellationToken, Func<HttpResponseMessage, CancellationToken, Task> read)
  {
    using var request = new HttpRequestMessage(HttpMethod.Post, path)
    {
      Content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json")
    };
    // prepare runs after the content is set, so it can change headers of both the request and its
    // content.
    prepare?.Invoke(request);
    // Because the source is linked, either the caller's token or the timeout cancels, and
    // cancelling the timeout leaves the caller's token untouched.
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    // With UseCancellationTimeoutOnSend the countdown covers sending and reading; otherwise it
    // starts once the headers arrive and limits only reading the body.
    if (UseCancellationTimeoutOnSend) StartTimeout(timeout);
    // ResponseHeadersRead returns as soon as the headers arrive, so a streamed body can be read
    // while it comes; the response stays open until read finishes.
    using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
    if (!UseCancellationTimeoutOnSend) StartTimeout(timeout);
    await read(response, timeout.Token);
  }

  protected virtual void StartTimeout(CancellationTokenSource timeout)
  {
    // Zero or a negative value sets no timeout; for example, 30 cancels 30 seconds after this
    // call.
    if (CancellationRequestTimeout > 0) timeout.CancelAfter(TimeSpan.FromSeconds(CancellationRequestTimeout));
  }
}
