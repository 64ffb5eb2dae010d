/*
 * Reads and writes an AppConfig on a remote server's settings endpoint, authenticated by a token.
 * Loading sends the token as an escaped query parameter and accepts the result only when the
 * response reports success with non-null settings. Saving posts the token and settings together as
 * a JSON body. Every failure, including timeouts, non-success status codes and parse errors,
 * collapses to null or false.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace dravofen
{
    public static class SettingsSynchronizer
    {
        /// <summary>
        /// One shared client for all calls, with a 5-second limit per request.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// The DRAVOFEN_SERVER environment variable overrides the default base address; it is read
        /// once, when the class is first used.
        /// </summary>
        private static readonly string Server = Environment.GetEnvironmentVariable("DRAVOFEN_SERVER") ?? "https://app-server.example";

        public class SettingsLoadResponse
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("settings")] public AppConfig Settings { get; set; }
            [JsonProperty("message")] public string Message { get; set; } = "";
        }

        public class SavePayload
        {
            [JsonProperty("settings")] public AppConfig Settings { get; set; }
            [JsonProperty("token")] public string Token { get; set; } = "";
        }

        /// <summary>
        /// 서버에서 중앙 관리 제작 설정(제작 기본 옵션, 도핑 옵션)을 가져옵니다.
        /// </summary>
        public static async Task<AppConfig> LoadSettingsFromServerAsync(string token)
        {
            // A blank token returns null without contacting the server.
            if (string.IsNullOrWhiteSpace(token)) return null;

            try
            {
                string url = $"{Server}/api/buffCheck/settings?token={Uri.EscapeDataString(token)}";
                var response = await _httpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode) return null;

                string json = await response.Content.ReadAsStringAsync();
                var res = JsonConvert.DeserializeObject<SettingsLoadResponse>(json);
                // A response that parses but reports failure or carries no settings is treated the
                // same as a network error.
                if (res != null && res.Success && res.Settings != null)
                {
                    return res.Settings;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// 관리자가 설정창 변경 옵션을 저장 시 중앙 서버에 동기화합니다.
        /// </summary>
        public static async Task<bool> SaveSettingsToServerAsync(string token, AppConfig settings)
        {
            // A blank token or null settings returns false without a request.
            if (string.IsNullOrWhiteSpace(token) || settings == null) return false;

            try
            {
                string url = $"{Server}/api/buffCheck/settings";
                var payload = new SavePayload { Token = token, Settings = settings };
                string body = JsonConvert.SerializeObject(payload);
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                {
                    var response = await _httpClient.PostAsync(url, content);
                    // Only the HTTP status decides the result; the response body is never read.
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
