/*
 * Runs UpdateCheckClient.FetchLatestAsync against a one-shot HttpListener on a loopback port and
 * checks how status codes and bodies map to a VersionCheckResult.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorteRia.Core.Services;

namespace DorteRia.Tests.Core;

public sealed class UpdateCheckClientTests
{
    private static int FreePort()
    {
        // Binding port 0 lets the OS pick an unused port, which is read and released so that a
        // listener or the client can use it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Answers the client's one request with the given status and body.</summary>
    private static async Task<VersionCheckResult> CheckAgainst(int status, string body)
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        });

        var result = await new UpdateCheckClient($"http://127.0.0.1:{port}/api/version").FetchLatestAsync();
        // Awaiting the serving task after the client returns lets an exception thrown while
        // serving fail the test.
        await serve;
        return result;
    }

    [Fact]
    public async Task VersionInA200_IsSuccessTrimmed()
    {
        // The spaces around the version are expected to be trimmed in the result.
        var result = await CheckAgainst(200, """{"version":" 1.2.0 ","downloadUrl":"http://dl","releaseNotesUrl":"http://notes"}""");

        Assert.Equal(new VersionCheckResult(VersionCheckOutcome.Success, "1.2.0", "http://dl", "http://notes"), result);
    }

    [Theory]
    [InlineData(200, """{"downloadUrl":"http://dl"}""")]
    [InlineData(503, """{"version":"1.2.0"}""")]
    [InlineData(200, "<html>maintenance</html>")]
    public async Task NoVersionAnErrorStatusOrABodyThatIsNotJson_IsServerError(int status, string body)
    {
        Assert.Equal(VersionCheckOutcome.ServerError, (await CheckAgainst(status, body)).Outcome);
    }

    [Fact]
    public async Task NothingListening_IsNetworkError()
    {
        // Nothing is started on the freed port, so the connection fails and every field but the
        // outcome is null.
        var result = await new UpdateCheckClient($"http://127.0.0.1:{FreePort()}/api/version").FetchLatestAsync();

        Assert.Equal(new VersionCheckResult(VersionCheckOutcome.NetworkError, null, null, null), result);
    }
}
