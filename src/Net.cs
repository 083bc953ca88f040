using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace RallaLio
{
    /// <summary>
    /// HTTP calls to the portal, patch and guard servers. Get and Post never throw: a failed
    /// connection gives status 0 with an "error" text. GetBytes and DownloadFile throw on any
    /// failure, including a non-2xx status.
    /// </summary>
    public static class Net
    {
        static readonly HttpClient Http;

        static Net()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("RallaLio/" + Config.Version);
        }

        public static Task<ApiResult> Get(string url)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, url));
        }

        /// <summary>The body is sent as JSON.</summary>
        public static Task<ApiResult> Post(string url, object body)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json") });
        }

        static async Task<ApiResult> Send(HttpRequestMessage req)
        {
            var r = new ApiResult();
            try
            {
                using (req)
                using (var resp = await Http.SendAsync(req).ConfigureAwait(false))
                {
                    r.Status = (int)resp.StatusCode;
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    try { r.Data = Json.Parse(text); } catch { }
                }
                // A failed reply without a JSON error still gets a text to show.
                if (!(r.Data is IDictionary<string, object>) && (r.Status < 200 || r.Status >= 300))
                    r.Data = new Dictionary<string, object> { { "error", L.T("Erro do servidor (HTTP ", "Error del servidor (HTTP ", "Server error (HTTP ") + r.Status + ")." } };
            }
            catch (Exception ex)
            {
                r.Status = 0;
                r.Data = new Dictionary<string, object> { { "error", L.T("Sem conexão com o servidor: ", "Sin conexión con el servidor: ", "No connection to the server: ") + (ex.InnerException ?? ex).Message } };
            }
            return r;
        }

        public static async Task<byte[]> GetBytes(string url)
        {
            using (var resp = await Http.GetAsync(url).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Writes the reply to path, reporting (bytes done, total bytes) as it goes; total is 0
        /// when the server does not send a length.
        /// </summary>
        public static async Task DownloadFile(string url, string path, Action<long, long> progress)
        {
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                long total = resp.Content.Headers.ContentLength ?? 0, done = 0;
                using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var dst = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buf, 0, n).ConfigureAwait(false);
                        done += n;
                        if (progress != null) progress(done, total);
                    }
                }
            }
        }
    }
}
