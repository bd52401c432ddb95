// Stand-in for the vendor's version server, which can't be reached from this machine. A
// file-based program: dotnet run stubs/VersionServer/VersionServer.cs -- <port> <version> <downloadUrl> <releaseNotesUrl>
// It listens on 127.0.0.1 and answers GET /api/version with {"version","downloadUrl","releaseNotesUrl"},
// built from its command line, the shape UpdateCheckClient reads. Everything else is a 404.
// File-based programs are compiled for native AOT by default, which turns off reflection-based JSON.
#:property PublishAot=false
using System.Net;
using System.Text.Json;

if (args.Length != 4 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: VersionServer <port> <version> <downloadUrl> <releaseNotesUrl>");
    return 2;
}

var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
{
    ["version"] = args[1],
    ["downloadUrl"] = args[2],
    ["releaseNotesUrl"] = args[3],
});

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"version server: http://127.0.0.1:{port}/api/version answers version {args[1]}");

while (true)
{
    var context = await listener.GetContextAsync();
    var response = context.Response;
    if (context.Request.HttpMethod == "GET" && context.Request.Url?.AbsolutePath == "/api/version")
    {
        response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(body);
    }
    else
    {
        response.StatusCode = 404;
    }

    response.Close();
}
