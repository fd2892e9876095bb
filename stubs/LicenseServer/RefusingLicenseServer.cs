/*
 * Stand-in for the TalviRen licensing server, which can't be had here. It listens on loopback
 * (127.0.0.1, the port given) and answers every route the App's LicenseServerClient calls
 * (/api/v1/license/request, activate, refresh, deactivate, public-key) with the client's JSON
 * envelope: success false, a readable message, the server time and data.errorCode
 * "request_refused", a code the client maps to no licence status. It always refuses: it issues no
 * licence, key, token or certificate.
 *
 * Start: dotnet run --project stubs/LicenseServer -- <port>
 */
using System.Net;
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
        ["/api/v1/license/deactivate"] = "The deactivation",
        ["/api/v1/license/public-key"] = "The public key request"
    };

    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    private RefusingLicenseServer(int port)
    {
        BaseAddress = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseAddress);
        _listener.Start();
        _loop = Task.Run(AcceptLoopAsync);
    }

    public string BaseAddress { get; }

    public static RefusingLicenseServer Start(int port) => new(port);

    public void Dispose()
    {
        _listener.Close();
        try
        {
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => RefuseAsync(context));
        }
    }

    private static async Task RefuseAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url?.AbsolutePath.TrimEnd('/') ?? string.Empty;

        // The body is read to its end so the client's request completes before the reply.
        using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
        {
            await reader.ReadToEndAsync();
        }

        int status;
        string message;
        if (Operations.TryGetValue(path, out var operation))
        {
            status = (int)HttpStatusCode.Forbidden;
            message = $"{operation} was refused: this is the TalviRen licence server stand-in, which issues no licences.";
        }
        else
        {
            status = (int)HttpStatusCode.NotFound;
            message = $"The licence server stand-in has no route {request.HttpMethod} {path}.";
        }

        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            success = false,
            message,
            serverTimeUtc = DateTimeOffset.UtcNow.ToString("O"),
            data = new { errorCode = ErrorCode }
        });

        var response = context.Response;
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
        response.Close();
        Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} {request.HttpMethod} {path} -> {status} {ErrorCode}");
    }
}
