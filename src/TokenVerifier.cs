/*
 * Asks the server whether a token is valid and turns every outcome into a TokenVerificationResult
 * with a message for display. The response body is parsed before the status code is checked, so an
 * error response that carries its own JSON verdict is returned as sent. The status only matters
 * when the body is empty or cannot be parsed. Network failures and timeouts become an invalid
 * result carrying the exception message.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace dravofen
{
    public class TokenVerificationResult
    {
        [JsonProperty("valid")] public bool Valid { get; set; }
        [JsonProperty("expiresAt")] public DateTime? ExpiresAt { get; set; }
        [JsonProperty("message")] public string Message { get; set; } = "";
    }

    public static class TokenVerifier
    {
        /// <summary>
        /// Shared client with a 5-second timeout; the base address comes from DRAVOFEN_SERVER when
        /// it is set.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        private static readonly string Server = Environment.GetEnvironmentVariable("DRAVOFEN_SERVER") ?? "https://app-server.example";

        public static async Task<TokenVerificationResult> VerifyTokenAsync(string token)
        {
            // A blank token fails locally, without a request.
            if (string.IsNullOrWhiteSpace(token))
            {
                return new TokenVerificationResult { Valid = false, Message = "토큰이 입력되지 않았습니다." };
            }

            try
            {
                string url = $"{Server}/api/buffCheck/verify?token={Uri.EscapeDataString(token)}";
                var response = await _httpClient.GetAsync(url);
                
                string jsonStr = await response.Content.ReadAsStringAsync();
                if (!string.IsNullOrWhiteSpace(jsonStr))
                {
                    try
                    {
                        var result = JsonConvert.DeserializeObject<TokenVerificationResult>(jsonStr);
                        if (result != null)
                        {
                            // An invalid verdict without a message gets a generic one, so the
                            // caller always has text to show.
                            if (!result.Valid && string.IsNullOrWhiteSpace(result.Message))
                            {
                                result.Message = "만료되었거나 올바르지 않은 인증 토큰입니다.";
                            }
                            return result;
                        }
                    }
                    catch { }
                }

                if (!response.IsSuccessStatusCode)
                {
                    return new TokenVerificationResult { Valid = false, Message = $"서버 오류 (상태 코드: {(int)response.StatusCode})" };
                }

                // A success status whose body is empty or not the expected JSON still counts as
                // invalid.
                return new TokenVerificationResult { Valid = false, Message = "인증 결과를 파싱할 수 없습니다." };
            }
            catch (Exception ex)
            {
                return new TokenVerificationResult { Valid = false, Message = $"네트워크 연결 실패: {ex.Message}" };
            }
        }
    }
}
