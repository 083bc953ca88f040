// Stand-in for the game's portal, patch and guard servers, used only on development/CI machines.
// One HTTPS server for every host name the launcher calls; the paths do not collide, so the
// Host header is ignored. Usage: Portal [--cert server.crt] [--key server.key] [--port 443]
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace PortalStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Store.Init();
            string cert = Arg(args, "--cert", "STUB_CERT", Store.StatePath(Path.Combine("certs", "server.crt")));
            string key = Arg(args, "--key", "STUB_KEY", Store.StatePath(Path.Combine("certs", "server.key")));
            int port = int.Parse(Arg(args, "--port", "STUB_PORT", "443"));

            // Kestrel on Linux wants a certificate whose key is not ephemeral: reload it from PKCS#12.
            X509Certificate2 pem = X509Certificate2.CreateFromPemFile(cert, key);
            X509Certificate2 tls = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);

            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = new string[0], ContentRootPath = Store.ProjectDir });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port, l => l.UseHttps(tls)));
            WebApplication app = builder.Build();

            // One line per request in the console (state/portal.log when started by the setup script).
            app.Use(async (ctx, next) =>
            {
                await next();
                Console.WriteLine(Store.Now() + " " + ctx.Request.Method + " " + ctx.Request.Host + ctx.Request.Path + " " + ctx.Response.StatusCode);
            });

            // Unexpected failures (e.g. a broken data file) answer 500 with the reason.
            app.Use(async (ctx, next) =>
            {
                try { await next(); }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    if (!ctx.Response.HasStarted) await Store.Reply(ctx, 500, new System.Text.Json.Nodes.JsonObject { ["error"] = ex.Message });
                }
            });

            // portal.example
            app.MapGet("/api/launcher/home", Api.Home);
            app.MapPost("/api/launcher/login", Api.Login);
            app.MapPost("/api/launcher/verify", Api.Verify);
            app.MapPost("/api/launcher/play", Api.Play);
            // launcher.example
            app.MapPost("/api/launcher/guard", Api.Guard);
            app.MapPost("/api/launcher/report", Api.Report);
            app.MapPost("/api/launcher/alive", Api.Alive);
            // game-portal.example
            app.MapGet("/patch/manifest.json", ctx => Patch.Manifest(ctx, false));
            app.MapGet("/patch/test/manifest.json", ctx => Patch.Manifest(ctx, true));
            app.MapGet("/patch/test/files/{**path}", ctx => Patch.Download(ctx, true));
            app.MapGet("/patch/files/{**path}", ctx => Patch.Download(ctx, false));
            // portal.example and game-portal.example images
            app.MapGet("/img/{name}", Patch.Image);
            // launcher-host.example
            app.MapGet("/RallaLio.exe", Patch.Launcher);
            app.MapFallback("{**path}", ctx => Store.Error(ctx, 404, "not_found"));

            Console.WriteLine(Store.Now() + " listening on https://127.0.0.1:" + port + " data=" + Store.DataDir + " state=" + Store.StateDir);
            app.Run();
        }

        static string Arg(string[] args, string name, string env, string fallback)
        {
            int i = Array.IndexOf(args, name);
            if (i >= 0 && i + 1 < args.Length) return args[i + 1];
            return Environment.GetEnvironmentVariable(env) ?? fallback;
        }
    }
}
