/*
 * Lets code built on HttpClient run without a network: each request is recorded with its body read
 * to a string, then answered by the supplied function.
 */
using System.Net;
using System.Text;

namespace AutoPT.Tests;

/// <summary>
/// Answers each request with the given function and keeps the requests it saw.
/// </summary>
internal sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    public List<string> Bodies { get; } = [];

    public static FakeHandler Text(string body, HttpStatusCode status = HttpStatusCode.OK)
        => new(_ => new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8) });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        // Recorded before answer runs, so the body is kept even if the function throws; a request
        // with no content is stored as an empty string.
        Bodies.Add(request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken));
        return answer(request);
    }
}
