// Stand-in for the remote services the program calls, written from the program's calls in src/: one local server for the
// sign-in server, the BFF, the UGC API gateway, the output and app CDNs and the Datadog and analytics intake.
// Usage: dotnet run --project stubs/Server -- [--port 5080] [--state ./server-state] [--token-lifetime SECONDS]
using System;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Sydenor.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5080;
            string stateDir = "server-state";
            int tokenLifetime = 3600;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port":
                        port = int.Parse(args[i + 1]);
                        break;
                    case "--state":
                        stateDir = args[i + 1];
                        break;
                    case "--token-lifetime":
                        tokenLifetime = int.Parse(args[i + 1]);
                        break;
                    default:
                        throw new ArgumentException("Unknown option " + args[i]);
                }
            }

            var state = new ServerState(stateDir, port, TimeSpan.FromSeconds(tokenLifetime));

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(o =>
            {
                o.Listen(IPAddress.Loopback, port);
                o.Limits.MaxRequestBodySize = null; // uploaded ride videos are large
            });

            var app = builder.Build();
            app.Use(async (context, next) =>
            {
                await next();
                Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
            });

            // The network check (HeadHttpRequestApiCheckingService) sends HEAD to the SydenorApiUrl base itself.
            app.MapMethods("/", new[] { HttpMethods.Get, HttpMethods.Head }, () => Results.Text("Sydenor services stand-in\n"));
            AuthEndpoints.Map(app, state);
            FeatureFlagEndpoints.Map(app, state);
            TaskEndpoints.Map(app, state);
            CdnEndpoints.Map(app, state);
            IntakeEndpoints.Map(app, state);

            Console.WriteLine($"Serving on http://127.0.0.1:{port}/, state in {state.Root}");
            app.Run();
        }
    }
}
