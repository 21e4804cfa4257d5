// Stand-in for the licence server, for tries and tests only, not the real server: it answers
// every request with HTTP 403, so no key is ever activated and every report is refused.
// Usage: dotnet run --project stubs/license-server -- <port>   (listens on 127.0.0.1 only)
using System.Net;

var port = int.Parse(args[0]);
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Refusing every licence request on http://127.0.0.1:{port}/");
while (true)
{
    var context = listener.GetContext();
    context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
    context.Response.Close();
}
