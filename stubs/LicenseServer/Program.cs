// Stand-in for the ScreenOCR licence server, for local runs and tests. It answers every request
// with 403 and {message, shouldExit: false}: it never grants a login, a registration or a licence.
using System.Net;
using System.Text.Json;

namespace LicenseServer;

public static class Program
{
    public const string RefusalMessage = "이 서버는 라이선스 서버의 대역으로, 모든 요청을 거부합니다.";

    public static void Main(string[] args)
    {
        using var listener = Start(args.Length > 0 ? args[0] : "http://localhost:5080/");
        Console.WriteLine("Licence server stand-in (refuses every request) at " + string.Join(", ", listener.Prefixes));
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                var body = JsonSerializer.SerializeToUtf8Bytes(new { message = RefusalMessage, shouldExit = false });
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
        return listener;
    }
}
