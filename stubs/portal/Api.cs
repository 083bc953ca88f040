// Stand-in for the game's portal, patch and guard servers, used only on development/CI machines.
// The /api/launcher/* calls: home, login with e-mail code, play sessions, guard rules and reports.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace PortalStub
{
    public static class Api
    {
        public static Task Home(HttpContext ctx)
        {
            JsonNode home = Store.Data("home.json");
            int open;
            lock (Store.Gate) open = Store.Load().Sessions.Count;
            // The player count is the number of play sessions open now, whatever the file says.
            if (home["server"] is JsonObject server) server["players"] = open;
            return Store.Reply(ctx, 200, home);
        }

        public static async Task Login(HttpContext ctx)
        {
            JsonObject b = await Store.Body(ctx);
            if (b == null) { await Store.Error(ctx, 400, "bad_request"); return; }
            string login = Store.Str(b, "username").Trim().ToLowerInvariant(), device = Store.Str(b, "device");
            JsonObject acc = Store.Account(login);
            if (acc == null || Store.Str(acc, "password") != Store.Str(b, "password")) { await Store.Error(ctx, 401, "bad_login"); return; }
            string token = null, code = null;
            lock (Store.Gate)
            {
                State s = Store.Load();
                if (s.Devices.TryGetValue(login, out List<string> known) && known.Contains(device)) token = NewToken(s, login);
                else
                {
                    // Each login from an unknown device sends a new code; the older one stops working.
                    code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
                    s.Codes[login + "|" + device] = code;
                }
                Store.Save(s);
            }
            if (code != null)
            {
                Store.Log("mail.log", Store.Now() + " to=" + Store.Str(acc, "email") + " login=" + login + " code=" + code);
                await Store.Reply(ctx, 200, new JsonObject { ["need_code"] = true, ["email"] = Store.Str(acc, "email") });
                return;
            }
            await Store.Reply(ctx, 200, new JsonObject { ["token"] = token, ["account"] = AccountJson(acc) });
        }

        public static async Task Verify(HttpContext ctx)
        {
            JsonObject b = await Store.Body(ctx);
            if (b == null) { await Store.Error(ctx, 400, "bad_request"); return; }
            string login = Store.Str(b, "username").Trim().ToLowerInvariant(), device = Store.Str(b, "device");
            JsonObject acc = Store.Account(login);
            if (acc == null || Store.Str(acc, "password") != Store.Str(b, "password")) { await Store.Error(ctx, 401, "bad_login"); return; }
            string token = null;
            lock (Store.Gate)
            {
                State s = Store.Load();
                string key = login + "|" + device;
                if (s.Codes.TryGetValue(key, out string code) && code == Store.Str(b, "code").Trim())
                {
                    s.Codes.Remove(key);
                    if (!s.Devices.ContainsKey(login)) s.Devices[login] = new List<string>();
                    if (!s.Devices[login].Contains(device)) s.Devices[login].Add(device);
                    token = NewToken(s, login);
                    Store.Save(s);
                }
            }
            if (token == null) { await Store.Error(ctx, 401, "bad_code"); return; }
            await Store.Reply(ctx, 200, new JsonObject { ["token"] = token, ["account"] = AccountJson(acc) });
        }

        public static async Task Play(HttpContext ctx)
        {
            JsonObject b = await Store.Body(ctx);
            if (b == null) { await Store.Error(ctx, 400, "bad_request"); return; }
            string login = TokenLogin(Store.Str(b, "token"));
            JsonObject acc = Store.Account(login);
            if (acc == null) { await Store.Error(ctx, 401, "expired"); return; }
            if (Store.Bool(acc, "banned")) { await Store.Error(ctx, 403, "banned"); return; }
            string session = Store.NewHex(16);
            lock (Store.Gate)
            {
                State s = Store.Load();
                s.Sessions[session] = login;
                Store.Save(s);
            }
            await Store.Reply(ctx, 200, new JsonObject { ["session"] = session, ["account"] = AccountJson(acc) });
        }

        public static async Task Guard(HttpContext ctx)
        {
            JsonObject b = await Store.Body(ctx);
            if (b == null) { await Store.Error(ctx, 400, "bad_request"); return; }
            if (Store.Account(TokenLogin(Store.Str(b, "token"))) == null) { await Store.Error(ctx, 401, "expired"); return; }
            await Store.Reply(ctx, 200, Store.Data("guard.json"));
        }

        public static async Task Report(HttpContext ctx)
        {
            JsonObject b = await Store.Body(ctx);
            if (b == null) { await Store.Error(ctx, 400, "bad_request"); return; }
            string login = TokenLogin(Store.Str(b, "token"));
            // One line per report; the detail goes last, with its line breaks escaped.
            string line = Store.Now() + " kind=" + OneLine(Store.Str(b, "kind")) + " login=" + (login ?? "-")
                + " machine=" + Ids(b["machine"]) + " weak=" + Ids(b["weak"])
                + " detail=" + OneLine(Store.Str(b, "detail"));
            Store.Log("reports.log", line);
            await Store.Reply(ctx, 200, new JsonObject { ["ok"] = true });
        }

        public static async Task Alive(HttpContext ctx)
        {
            JsonObject b = await Store.Body(ctx);
            if (b == null) { await Store.Error(ctx, 400, "bad_request"); return; }
            string session = Store.Str(b, "session"), login;
            lock (Store.Gate)
            {
                State s = Store.Load();
                s.Sessions.TryGetValue(session, out login);
                if (login != null && Store.Bool(b, "closed")) { s.Sessions.Remove(session); Store.Save(s); }
            }
            if (login == null) { await Store.Error(ctx, 404, "no_session"); return; }
            if (Store.Bool(b, "closed")) { await Store.Reply(ctx, 200, new JsonObject { ["stop"] = false }); return; }
            JsonObject acc = Store.Account(login);
            if (acc != null && Store.Bool(acc, "banned"))
            {
                await Store.Reply(ctx, 200, new JsonObject { ["stop"] = true, ["message"] = Store.T(ctx, "banned") });
                return;
            }
            await Store.Reply(ctx, 200, new JsonObject { ["stop"] = false });
        }

        // ---- helpers ----

        static string NewToken(State s, string login)
        {
            string t = Store.NewHex(20);
            s.Tokens[t] = login;
            return t;
        }

        static string TokenLogin(string token)
        {
            lock (Store.Gate) return Store.Load().Tokens.TryGetValue(token ?? "", out string login) ? login : null;
        }

        // The part of a data account the launcher sees: no password, e-mail or ban flag.
        static JsonObject AccountJson(JsonObject acc)
        {
            var o = new JsonObject();
            foreach (string k in new[] { "avatar", "cash", "escala", "characters", "game" })
                o[k] = acc[k]?.DeepClone();
            return o;
        }

        static string Ids(JsonNode n)
        {
            if (n is JsonArray a && a.Count > 0) return OneLine(string.Join(",", a.Select(x => x is JsonValue v && v.TryGetValue<string>(out string s) ? s : x?.ToJsonString())));
            return "-";
        }

        static string OneLine(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n"); }
    }
}
