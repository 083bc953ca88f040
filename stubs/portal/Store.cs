// Stand-in for the game's portal, patch and guard servers, used only on development/CI machines.
// Paths, the data files (tracked in git) and the state kept between requests (outside git).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace PortalStub
{
    // Everything that survives a restart: state/state.json.
    public class State
    {
        public Dictionary<string, string> Tokens = new Dictionary<string, string>();          // token -> login
        public Dictionary<string, List<string>> Devices = new Dictionary<string, List<string>>(); // login -> verified devices
        public Dictionary<string, string> Codes = new Dictionary<string, string>();           // "login|device" -> pending code
        public Dictionary<string, string> Sessions = new Dictionary<string, string>();        // play session -> login
    }

    public static class Store
    {
        public static string ProjectDir, DataDir, StateDir;
        public static readonly object Gate = new object();
        static readonly JsonSerializerOptions StateJson = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        public static readonly JsonSerializerOptions OutJson = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static void Init()
        {
            // The project folder is the first parent of the binary that holds Portal.csproj.
            string d = AppContext.BaseDirectory;
            while (d != null && !File.Exists(Path.Combine(d, "Portal.csproj"))) d = Path.GetDirectoryName(d.TrimEnd('/', '\\'));
            ProjectDir = d ?? Directory.GetCurrentDirectory();
            DataDir = Path.GetFullPath(Environment.GetEnvironmentVariable("STUB_DATA") ?? Path.Combine(ProjectDir, "data"));
            StateDir = Path.GetFullPath(Environment.GetEnvironmentVariable("STUB_STATE") ?? Path.Combine(ProjectDir, "state"));
            Directory.CreateDirectory(StateDir);
        }

        public static string StatePath(string name) { return Path.Combine(StateDir, name); }

        // Callers hold Gate while they load, change and save.
        public static State Load()
        {
            string f = StatePath("state.json");
            if (!File.Exists(f)) return new State();
            return JsonSerializer.Deserialize<State>(File.ReadAllText(f), StateJson) ?? new State();
        }

        public static void Save(State s)
        {
            string f = StatePath("state.json"), tmp = f + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, StateJson));
            File.Move(tmp, f, true);
        }

        public static void Log(string name, string line)
        {
            lock (Gate) File.AppendAllText(StatePath(name), line + "\n", new UTF8Encoding(false));
        }

        // Data files may carry // comments; they are dropped when parsed.
        static readonly JsonDocumentOptions DataJson = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        public static JsonNode Data(string name) { return JsonNode.Parse(File.ReadAllText(Path.Combine(DataDir, name)), null, DataJson); }

        // Account as written in data/accounts.json, or null; logins are the lower-case keys.
        public static JsonObject Account(string login)
        {
            if (string.IsNullOrEmpty(login)) return null;
            return Data("accounts.json")[login.Trim().ToLowerInvariant()] as JsonObject;
        }

        public static string NewHex(int bytes) { return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant(); }

        public static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"); }

        // ---- request and reply helpers ----

        public static async Task<JsonObject> Body(HttpContext ctx)
        {
            try
            {
                using (var r = new StreamReader(ctx.Request.Body, Encoding.UTF8))
                    return JsonNode.Parse(await r.ReadToEndAsync()) as JsonObject;
            }
            catch { return null; }
        }

        public static string Str(JsonObject o, string key)
        {
            if (o == null || !(o[key] is JsonValue v)) return "";
            return v.TryGetValue<string>(out string s) ? s : v.ToJsonString();
        }

        public static bool Bool(JsonObject o, string key)
        {
            return o != null && o[key] is JsonValue v && v.TryGetValue<bool>(out bool b) && b;
        }

        public static Task Reply(HttpContext ctx, int status, JsonNode body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            return ctx.Response.WriteAsync(body.ToJsonString(OutJson));
        }

        public static Task Error(HttpContext ctx, int status, string key)
        {
            return Reply(ctx, status, new JsonObject { ["error"] = T(ctx, key) });
        }

        // ---- user-visible texts: pt, es, en by the lang query parameter (default pt) ----

        static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "bad_request", new[] { "Pedido inválido.", "Solicitud inválida.", "Invalid request." } },
            { "bad_login", new[] { "Login ou senha incorretos.", "Usuario o contraseña incorrectos.", "Wrong login or password." } },
            { "bad_code", new[] { "Código incorreto. Confira o último e-mail recebido.", "Código incorrecto. Revisa el último correo recibido.", "Wrong code. Check the latest e-mail you received." } },
            { "expired", new[] { "Sua sessão expirou. Entre novamente.", "Tu sesión expiró. Inicia sesión de nuevo.", "Your session expired. Please sign in again." } },
            { "banned", new[] { "Esta conta está bloqueada. Fale com a equipe do jogo.", "Esta cuenta está bloqueada. Habla con el equipo del juego.", "This account is blocked. Talk to the game team." } },
            { "no_session", new[] { "Sessão de jogo desconhecida.", "Sesión de juego desconocida.", "Unknown game session." } },
            { "not_found", new[] { "Não encontrado.", "No encontrado.", "Not found." } },
        };

        public static string T(HttpContext ctx, string key)
        {
            string lang = ctx.Request.Query["lang"].ToString().ToLowerInvariant();
            int i = lang == "es" ? 1 : lang == "en" ? 2 : 0;
            return Texts[key][i];
        }
    }
}
