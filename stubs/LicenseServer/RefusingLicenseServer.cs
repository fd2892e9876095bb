/*
 * Stand-in for the TalviRen licensing server, which can't be had here. It listens on loopback
 * (127.0.0.1, the port given; 0 picks a free one) with a minimal HTTP/1.1 server over TcpListener,
 * so it needs no URL reservation on Windows, and answers every route the App's LicenseServerClient
 * calls (/api/v1/license/request, activate, refresh, deactivate) with the client's
 * JSON envelope: success false, a readable message, the server time and data.errorCode
 * "request_refused", a code the client maps to no licence status. It always refuses: it issues no
 * licence, key, token or certificate.
 *
 * Start: dotnet run --project stubs/LicenseServer -- <port>
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TalviRen.Stubs.LicenseServer;

public sealed class RefusingLicenseServer : IDisposable
{
    public const string ErrorCode = "request_refused";

    private static readonly Dictionary<string, string> Operations = new(StringComparer.OrdinalIgnoreCase)
    {
        ["/api/v1/license/request"] = "The licence request",
        ["/api/v1/license/activate"] = "The activation",
        ["/api/v1/license/refresh"] = "The licence refresh",
        ["/api/v1/license/deactivate"] = "The deactivation"
    };

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stopping = new();
    private readonly Task _loop;

    private RefusingLicenseServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        BaseAddress = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
        _loop = Task.Run(AcceptLoopAsync);
    }

    public string BaseAddress { get; }

    public static RefusingLicenseServer Start(int port) => new(port);

    public void Dispose()
    {
        _stopping.Cancel();
        _listener.Stop();
        try
        {
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }

        _stopping.Dispose();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stopping.Token);
            }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException or OperationCanceledException)
            {
                return;
            }

            _ = Task.Run(() => RefuseAsync(client));
        }
    }

    private static async Task RefuseAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var (method, path) = await ReadRequestAsync(stream);
                var (status, reason, message) = Operations.TryGetValue(path, out var operation)
                    ? (403, "Forbidden", $"{operation} was refused: this is the TalviRen licence server stand-in, which issues no licences.")
                    : (404, "Not Found", $"The licence server stand-in has no route {method} {path}.");

                var body = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    success = false,
                    message,
                    serverTimeUtc = DateTimeOffset.UtcNow.ToString("O"),
                    data = new { errorCode = ErrorCode }
                });
                var head = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {status} {reason}\r\n" +
                    "Content-Type: application/json; charset=utf-8\r\n" +
                    $"Content-Length: {body.Length}\r\n" +
                    "Connection: close\r\n\r\n");
                await stream.WriteAsync(head);
                await stream.WriteAsync(body);
                Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} {method} {path} -> {status} {ErrorCode}");
            }
            catch (Exception exception) when (exception is IOException or SocketException or InvalidDataException)
            {
                // A client that drops the connection or sends no HTTP request gets no answer.
            }
        }
    }

    /// <summary>
    /// Reads the request line and headers, then the body its Content-Length announces, so the
    /// client has sent its whole request before the reply.
    /// </summary>
    private static async Task<(string Method, string Path)> ReadRequestAsync(NetworkStream stream)
    {
        var received = new List<byte>();
        var buffer = new byte[4096];
        int headerEnd;
        while ((headerEnd = IndexOfHeaderEnd(received)) < 0)
        {
            var read = await stream.ReadAsync(buffer);
            if (read == 0 || received.Count > 64 * 1024)
            {
                throw new InvalidDataException("The request has no complete HTTP header.");
            }

            received.AddRange(buffer.AsSpan(0, read));
        }

        var lines = Encoding.ASCII.GetString(received.GetRange(0, headerEnd).ToArray()).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length < 2)
        {
            throw new InvalidDataException("The request line is malformed.");
        }

        var contentLength = lines.Skip(1)
            .Select(line => line.Split(':', 2))
            .Where(parts => parts.Length == 2 && parts[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            .Select(parts => int.TryParse(parts[1].Trim(), out var length) ? length : 0)
            .FirstOrDefault();
        var bodyReceived = received.Count - (headerEnd + 4);
        while (bodyReceived < contentLength)
        {
            var read = await stream.ReadAsync(buffer);
            if (read == 0)
            {
                break;
            }

            bodyReceived += read;
        }

        var path = requestLine[1].Split('?', 2)[0].TrimEnd('/');
        return (requestLine[0], path);
    }

    private static int IndexOfHeaderEnd(List<byte> received)
    {
        for (var i = 0; i + 3 < received.Count; i++)
        {
            if (received[i] == '\r' && received[i + 1] == '\n' && received[i + 2] == '\r' && received[i + 3] == '\n')
            {
                return i;
            }
        }

        return -1;
    }
}
