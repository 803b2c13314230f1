/*
 * Tests run UnityWebRequester against an HttpListener on a free loopback port. A background loop
 * records each request and answers it from a per-path table of status and body. Each test fills
 * that table, sends a GET, POST or DELETE, and checks the response object passed to the success or
 * error callback. The checks sit directly after each call, so the tests expect the callback to
 * have run before the requester returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xsolla.Core;
using Xunit;

// UnityWebRequester asks a web API (here a small HTTP server on this machine) and parses the reply into the
// result type, or into a typed error from the UWRError JSON of a 4xx/5xx reply.
public class WebRequesterTests : EngineTest, IDisposable
{
    /// <summary>
    /// Result type for the JSON replies; its public fields carry the same names as the JSON keys
    /// "name" and "score".
    /// </summary>
    public class Score
    {
        public string name;
        public int score;
    }

    private readonly HttpListener _listener = new HttpListener();
    private readonly string _url;
    /// <summary>
    /// Keyed by the absolute path with its leading slash. A path missing from the table is answered
    /// with 404 and an empty body.
    /// </summary>
    private readonly Dictionary<string, (int Status, string Body)> _replies = new Dictionary<string, (int, string)>();
    /// <summary>
    /// Each entry is "METHOD path authorization body" joined by single spaces. A request without an
    /// Authorization header therefore shows two spaces in a row, as in "POST /scores  {...}". The
    /// list is locked because Serve runs on a thread-pool task.
    /// </summary>
    private readonly List<string> _received = new List<string>();

    public WebRequesterTests()
    {
        // Port 0 makes the operating system pick a free port. The probe is stopped again so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_url);
        _listener.Start();
        // The serving task is never awaited; it ends when the listener stops or closes.
        Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is stopped or closed, and the loop then
            // returns. This is how Dispose and AnUnreachableServerFailsAsANetworkError end it.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using (var reader = new StreamReader(context.Request.InputStream))
                lock (_received) _received.Add($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {context.Request.Headers["Authorization"]} {reader.ReadToEnd()}");
            // A registered reply is used as it is; any other path gets (404, "").
            var (status, body) = _replies.TryGetValue(context.Request.Url.AbsolutePath, out var reply) ? reply : (404, "");
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Closes the listener first, then calls the Dispose the test class inherits; the explicit
    /// interface method does not hide it.
    /// </summary>
    void IDisposable.Dispose()
    {
        _listener.Close();
        Dispose();
    }

    /// <summary>
    /// Registers the reply for the path, then sends a GET with a bearer header. It asserts that
    /// exactly one callback ran, since == binds tighter than ^, and returns that callback's
    /// response.
    /// </summary>
    private UWRResponse<Score> Get(string path, int status, string body)
    {
        _replies["/" + path] = (status, body);
        UWRResponse<Score> ok = null, failed = null;
        // The server records this header as "Bearer t0k", as the assertion in the success test
        // shows.
        UnityWebRequester.GetRequest<Score>(_url + path, new List<WebRequestHeader> { WebRequestHeader.AuthHeader("t0k") }, r => ok = r, r => failed = r);
        Assert.True(ok == null ^ failed == null);
        return ok ?? failed;
    }

    [Fact]
    public void ASuccessReplyIsParsedAsTheResultType()
    {
        var got = Get("leaderboards/top", 200, "{\"name\":\"bob\",\"score\":42}");
        Assert.True(got.IsSuccessful);
        Assert.Equal("bob", got.Data.name);
        Assert.Equal(42, got.Data.score);

        _replies["/scores"] = (201, "{\"name\":\"alice\",\"score\":7}");
        UWRResponse<Score> posted = null;
        // With null headers the recorded Authorization part is empty.
        UnityWebRequester.PostRequest<Score>(_url + "scores", new Score { name = "alice", score = 7 }, null, r => posted = r);
        Assert.Equal(201, posted.StatusCode);
        Assert.Equal("alice", posted.Data.name);
        Assert.Contains("GET /leaderboards/top Bearer t0k ", _received);
        Assert.Contains("POST /scores  {\"name\":\"alice\",\"score\":7}", _received);
    }

    /// <summary>
    /// The error type follows the status, not the code alone. Code 51 gives InvalidToken with 401
    /// but NetworkError with 503, and 400 with code 0 gives Unknown.
    /// </summary>
    [Theory]
    [InlineData(429, 50, UWRErrorType.TooManyRequests)]
    [InlineData(401, 51, UWRErrorType.InvalidToken)]
    [InlineData(401, 52, UWRErrorType.TokenExpired)]
    [InlineData(503, 51, UWRErrorType.NetworkError)]
    [InlineData(400, 0, UWRErrorType.Unknown)]
    public void AnErrorReplyIsParsedAsUWRErrorAndTyped(int status, int code, UWRErrorType expected)
    {
        // The doubled braces in the interpolated string produce the literal braces of the JSON
        // body.
        var got = Get("err", status, $"{{\"title\":\"Nope\",\"code\":{code},\"status\":{status},\"requestId\":\"r1\"}}");
        Assert.False(got.IsSuccessful);
        Assert.Equal(status, got.StatusCode);
        Assert.Equal(code, got.Error.Code);
        Assert.Equal("r1", got.Error.RequestId);
        Assert.Equal(expected, got.ErrorType);
    }

    [Fact]
    public void UnreadableRepliesFailAndDeleteNeedsNoBody()
    {
        // An error body that is not JSON leaves Error null and ErrorType Unknown, and the text
        // reports the failed parse.
        var badError = Get("bad-error", 500, "<html>oops</html>");
        Assert.Equal(UWRErrorType.Unknown, badError.ErrorType);
        Assert.Null(badError.Error);
        Assert.Contains("Couldn't parse response error", badError.ErrorText);

        // A 2xx reply that is not JSON fails as ParseFailed and leaves Data null.
        var badData = Get("bad-data", 200, "not json");
        Assert.Equal(UWRErrorType.ParseFailed, badData.ErrorType);
        Assert.Null(badData.Data);

        _replies["/scores/1"] = (204, "");
        UWRResponse deleted = null;
        // A 204 with an empty body still reaches the success callback, with status 204.
        UnityWebRequester.DeleteRequest(_url + "scores/1", null, r => deleted = r);
        Assert.Equal(204, deleted.StatusCode);
        Assert.Contains("DELETE /scores/1  ", _received);
    }

    [Fact]
    public void AnUnreachableServerFailsAsANetworkError()
    {
        // After Stop nothing answers on the port, so only the error callback runs, with
        // NetworkError.
        _listener.Stop();
        UWRResponse deleted = null, failed = null;
        UnityWebRequester.DeleteRequest(_url + "scores/1", null, r => deleted = r, r => failed = r);

        Assert.Null(deleted);
        Assert.Equal(UWRErrorType.NetworkError, failed.ErrorType);
    }
}
