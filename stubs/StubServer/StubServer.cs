// Stand-in for the launcher's two servers, not the real ones: the update server (the files of a
// content folder over HTTP, byte ranges included) and the login server's port (TCP connections
// are accepted and closed). One line a request is printed: method, path, Range and X-MelriVex-Key.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace MelriVex.Stubs;

public sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly TcpListener login;

    public string BaseUrl => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    public int LoginPort => ((IPEndPoint)login.LocalEndpoint).Port;
    /// <summary>The request lines printed so far.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();
    /// <summary>False: Range headers are ignored and every file goes out whole with 200.</summary>
    public bool Ranges { get; set; } = true;

    private StubServer(WebApplication app, TcpListener login)
    {
        this.app = app;
        this.login = login;
    }

    /// <summary>Serves <paramref name="contentRoot"/> on 127.0.0.1; port 0 takes a free one.</summary>
    public static async Task<StubServer> Start(string contentRoot, int httpPort = 0, int loginPort = 0)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{httpPort}");
        var app = builder.Build();
        var self = new StubServer(app, new TcpListener(IPAddress.Loopback, loginPort));
        app.Use(async (ctx, next) =>
        {
            var line = $"{ctx.Request.Method} {ctx.Request.Path} Range={ctx.Request.Headers.Range} X-MelriVex-Key={ctx.Request.Headers["X-MelriVex-Key"]}";
            self.Requests.Enqueue(line);
            Console.WriteLine(line);
            if (!self.Ranges) ctx.Request.Headers.Remove("Range");
            await next();
        });
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(contentRoot)),
            ServeUnknownFileTypes = true,
        });
        self.login.Start();
        _ = self.AcceptLogins();
        await app.StartAsync();
        return self;
    }

    private async Task AcceptLogins()
    {
        try
        {
            while (true) (await login.AcceptTcpClientAsync()).Dispose();
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    public async ValueTask DisposeAsync()
    {
        login.Stop();
        await app.DisposeAsync();
    }

    /// <summary>StubServer [content folder] [HTTP port] [login port]; defaults: content 8081 13000.</summary>
    public static async Task Main(string[] args)
    {
        await using var server = await Start(args.ElementAtOrDefault(0) ?? "content",
            int.Parse(args.ElementAtOrDefault(1) ?? "8081"), int.Parse(args.ElementAtOrDefault(2) ?? "13000"));
        Console.WriteLine($"Update server on {server.BaseUrl}, login port {server.LoginPort}; Ctrl+C stops.");
        await server.app.WaitForShutdownAsync();
    }
}
