// Stand-in for the game's portal, patch and guard servers, used only on development/CI machines.
// The patch channels (manifest and files), the launcher download and the images.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace PortalStub
{
    public static class Patch
    {
        static string Root(bool test) { return Path.Combine(Store.DataDir, test ? "patch-test" : "patch"); }
        static string LauncherDir { get { return Store.StatePath("launcher"); } }

        public static Task Manifest(HttpContext ctx, bool test)
        {
            var files = new JsonArray();
            var langfiles = new JsonArray();
            var themefiles = new JsonArray();
            string root = Root(test);
            if (Directory.Exists(root))
                foreach (string full in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                {
                    string rel = Path.GetRelativePath(root, full).Replace('\\', '/');
                    var entry = new JsonObject { ["path"] = rel, ["size"] = new FileInfo(full).Length, ["hash"] = Sha256(full) };
                    string[] dirs = rel.Split('/').SkipLast(1).ToArray();
                    if (dirs.Length > 0 && dirs[0] == "UI_temas") themefiles.Add(entry);
                    else if (dirs.Any(d => d.EndsWith("_PT", StringComparison.OrdinalIgnoreCase) || d.EndsWith("_EN", StringComparison.OrdinalIgnoreCase)
                        || d.EndsWith("_ES", StringComparison.OrdinalIgnoreCase))) langfiles.Add(entry);
                    else files.Add(entry);
                }
            var remove = new JsonArray();
            string list = Path.Combine(Store.DataDir, test ? "remove-test.txt" : "remove.txt");
            if (File.Exists(list))
                foreach (string line in File.ReadAllLines(list).Select(x => x.Trim()))
                    if (line.Length > 0 && !line.StartsWith("#")) remove.Add(line);
            var m = new JsonObject { ["files"] = files, ["langfiles"] = langfiles, ["themefiles"] = themefiles, ["remove"] = remove };
            // A newer launcher is offered only while one is placed in state/launcher/.
            string exe = Path.Combine(LauncherDir, "RallaLio.exe"), ver = Path.Combine(LauncherDir, "version.txt");
            if (File.Exists(exe) && File.Exists(ver))
                m["launcher"] = new JsonObject { ["version"] = File.ReadAllText(ver).Trim(), ["url"] = "https://launcher-host.example/RallaLio.exe", ["sha256"] = Sha256(exe) };
            ctx.Response.Headers.CacheControl = "no-store";
            return Store.Reply(ctx, 200, m);
        }

        // GET /patch/files/<path> or /patch/test/files/<path>: segments are URL-escaped.
        public static Task Download(HttpContext ctx, bool test)
        {
            string prefix = test ? "/patch/test/files/" : "/patch/files/";
            string raw = ctx.Features.Get<IHttpRequestFeature>().RawTarget ?? "";
            int q = raw.IndexOf('?');
            if (q >= 0) raw = raw.Substring(0, q);
            if (!raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return Store.Error(ctx, 404, "not_found");
            string[] parts = raw.Substring(prefix.Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
            return Send(ctx, Root(test), parts, "application/octet-stream");
        }

        public static Task Image(HttpContext ctx)
        {
            string name = (string)ctx.Request.RouteValues["name"];
            return Send(ctx, Path.Combine(Store.DataDir, "img"), new[] { name }, name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "application/octet-stream");
        }

        public static Task Launcher(HttpContext ctx)
        {
            return Send(ctx, LauncherDir, new[] { "RallaLio.exe" }, "application/octet-stream");
        }

        static async Task Send(HttpContext ctx, string root, string[] parts, string type)
        {
            // Refuses '..', '.', empty segments and anything that could leave the folder.
            if (parts.Length == 0 || parts.Any(p => p.Length == 0 || p == "." || p == ".." || p.IndexOfAny(new[] { '/', '\\', ':', '\0' }) >= 0))
            {
                await Store.Error(ctx, 400, "bad_request");
                return;
            }
            string full = Path.GetFullPath(Path.Combine(new[] { root }.Concat(parts).ToArray()));
            if (!full.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
            {
                await Store.Error(ctx, 404, "not_found");
                return;
            }
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength = new FileInfo(full).Length;
            await ctx.Response.SendFileAsync(full);
        }

        static string Sha256(string path)
        {
            using (var f = File.OpenRead(path)) return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
        }
    }
}
