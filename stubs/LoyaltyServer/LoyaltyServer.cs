// Stand-in for the loyalty server: answers each client's tag from a JSON file of client id to tag.
#nullable enable
using System.Net;
using System.Text;
using System.Text.Json;

namespace LoyaltyServer;

/// <summary>
/// Answers a request whose path ends in a client's id with the client's tag as text, or 404 when the file has none.
/// The file is read for each request.
/// </summary>
public sealed class LoyaltyServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _tagsFile;

    public LoyaltyServer(string address, string tagsFile)
    {
        _tagsFile = tagsFile;
        _listener.Prefixes.Add(address);
        _listener.Start();
        _ = Serve();
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            var tags = JsonSerializer.Deserialize<Dictionary<Guid, string>>(File.ReadAllText(_tagsFile))!;

            if (Guid.TryParse(context.Request.Url!.Segments.Last(), out var clientId) && tags.TryGetValue(clientId, out var tag))
            {
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(tag));
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
