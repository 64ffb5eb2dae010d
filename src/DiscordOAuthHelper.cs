/*
 * Runs a browser-based Discord login. A random session id is put into a login URL that is opened
 * in the default browser, and the server is polled with the same id until it reports a token.
 * StartLoginAsync returns that token, or null when the browser cannot be opened or three minutes
 * pass without a token.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace dravofen
{
    public static class DiscordOAuthHelper
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// The base address comes from DRAVOFEN_SERVER when that is set, and from the built-in
        /// default otherwise.
        /// </summary>
        private static readonly string Server = Environment.GetEnvironmentVariable("DRAVOFEN_SERVER") ?? "https://login-service.example";

        // 세션 방식: 고유 ID 생성 → 브라우저 열기 → 폴링
        public static async Task<string> StartLoginAsync()
        {
            // 32 hex digits without dashes; the id links this client's polls to the login done in
            // the browser.
            string sessionId = Guid.NewGuid().ToString("N");
            string loginUrl  = $"{Server}/api/auth/discord?session_id={sessionId}";

            // 브라우저 열기
            try
            {
                Process.Start(new ProcessStartInfo { FileName = loginUrl, UseShellExecute = true });
            }
            catch { return null; }

            // 폴링 (3분 타임아웃)
            string pollUrl = $"{Server}/api/auth/discord/poll?session_id={sessionId}";
            // The token cancels both the delay and the request, so the loop ends at the limit even
            // while a request is pending; each request also has the client's 8-second timeout.
            var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));

            try
            {
                while (!cts.Token.IsCancellationRequested)
                {
                    try
                    {
                        // The wait comes first, so the first poll goes out about 2 seconds after
                        // the browser opens.
                        await Task.Delay(2000, cts.Token);
                        var res = await _http.GetAsync(pollUrl, cts.Token);
                        if (res.IsSuccessStatusCode)
                        {
                            var body = await res.Content.ReadAsStringAsync(cts.Token);
                            var result = JsonConvert.DeserializeObject<PollResponse>(body);
                            // A reply that is ready but has no token keeps the loop polling; error
                            // statuses, malformed JSON and network errors are swallowed and also
                            // keep it polling.
                            if (result?.Ready == true && result.Token != null)
                                return result.Token;
                        }
                    }
                    catch (OperationCanceledException) when (cts.Token.IsCancellationRequested) { break; }
                    catch { /* 네트워크 오류 — 계속 폴링 */ }
                }
                return null;
            }
            finally
            {
                cts?.Dispose();
            }
        }

        private class PollResponse
        {
            [JsonProperty("token")] public string Token { get; set; }
            [JsonProperty("ready")] public bool Ready { get; set; }
        }
    }
}
