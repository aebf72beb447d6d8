using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Quamera
{
    /// <summary>
    /// HTTP-клиент к API сервиса.
    /// </summary>
    public sealed class QuameraApi
    {
        // HttpClient — потокобезопасный и переиспользуемый (документированная рекомендация .NET),
        // создаётся однажды, а не на каждый запрос: пул соединений, без утечки сокетов.
        // Таймаут не ниже самого долгого вызова; реальный предел задаёт Send.
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(180) };

        private const string DeviceTokenHeader = "X-Device-Token";

        /// <summary>Собирает абсолютный URL из относительного пути.</summary>
        private static string Url(string path) => Config.ApiBase + path;

        /// <summary>Базовый запрос: метод, путь, токен, User-Agent.</summary>
        private static HttpRequestMessage Req(
            HttpMethod m, string path, string? token = null)
        {
            // Path is appended to Config.ApiBase as is, so it must start with "/" and carry any
            // query string already escaped.
            var r = new HttpRequestMessage(m, Url(path));
            // Only calls given a token send the device header; pairing, notices and update checks
            // go out anonymous.
            if (token is not null) r.Headers.Add(DeviceTokenHeader, token);
            r.Headers.UserAgent.ParseAdd($"QuameraDesktop-Windows/{Config.AppVersion}");
            return r;
        }

        /// <summary>
        /// Отправка с выбрасыванием ApiException на не-2xx.
        /// Таймаут — свой CancellationTokenSource на вызов.
        /// </summary>
        private static async System.Threading.Tasks.Task<HttpResponseMessage> Send(
            HttpRequestMessage r, int timeoutSec = 15)
        {
            // Each call gets its own deadline; the shared client's 180 s timeout only caps it, so
            // a longer timeoutSec has no effect.
            using var cts = new System.Threading.CancellationTokenSource(
                TimeSpan.FromSeconds(timeoutSec));
            // Cancellation here surfaces as TaskCanceledException, which IsNetworkError counts as
            // a network failure.
            var resp = await Http.SendAsync(r, cts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var code = (int)resp.StatusCode;
                // The error body is read before the response is dropped so the server's message
                // travels inside ApiException.
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A failed response is not disposed on this path; only success hands the response
                // to the caller.
                throw new ApiException(code, body);
            }
            return resp;
        }

        /// <summary>Десериализация JSON-ответа.</summary>
        private static async System.Threading.Tasks.Task<T> Json<T>(
            HttpRequestMessage r, int timeoutSec = 15)
        {
            using var resp = await Send(r, timeoutSec).ConfigureAwait(false);
            // The null-forgiving operator hides a JSON "null" body, so callers can receive null
            // despite the non-nullable type.
            return (await resp.Content.ReadFromJsonAsync<T>().ConfigureAwait(false))!;
        }

        // ---------- Auth: pairing ----------

        /// <summary>Старт сопряжения: отдаёт код/PIN.</summary>
        public System.Threading.Tasks.Task<PairStart> PairStartAsync(
            string deviceId, string deviceName)
        {
            var r = Req(HttpMethod.Post, "/auth/pair/start");
            r.Content = JsonContent.Create(new
            {
                device_id = deviceId,
                device_name = deviceName,
                platform = "desktop",
            });
            // Pairing is sent without a token because the device has none until pairing completes.
            return Json<PairStart>(r, 15);
        }

        /// <summary>Опрос статуса по коду сопряжения.</summary>
        public System.Threading.Tasks.Task<PairStatus> PairStatusAsync(string code)
            => Json<PairStatus>(Req(HttpMethod.Get, $"/auth/pair/status/{code}"));

        // ---------- Auth: device ----------

        /// <summary>Профиль устройства — для проверки актуальности токена.</summary>
        public System.Threading.Tasks.Task<DeviceMe> DeviceMeAsync(string token)
            => Json<DeviceMe>(Req(HttpMethod.Get, "/auth/device/me", token));

        // ---------- Billing ----------

        /// <summary>Биллинг пользователя.</summary>
        public System.Threading.Tasks.Task<Billing> BillingMeAsync(string token)
            => Json<Billing>(Req(HttpMethod.Get, "/billing/me", token));

        // ---------- Updates ----------

        /// <summary>
        /// Манифест обновления для Windows. 404 — обновлений нет.
        /// </summary>
        public async System.Threading.Tasks.Task<UpdateManifest?> UpdatesLatestAsync(string deviceId)
        {
            // All query values are escaped; a channel or version with "&" or spaces would
            // otherwise split the query.
            var path = "/updates/latest?platform=windows" +
                       $"&channel={Uri.EscapeDataString(Config.UpdateChannel)}" +
                       $"&version={Uri.EscapeDataString(Config.AppVersion)}" +
                       $"&id={Uri.EscapeDataString(deviceId)}";
            try
            {
                return await Json<UpdateManifest>(Req(HttpMethod.Get, path)).ConfigureAwait(false);
            }
            catch (ApiException e) when (e.Status == 404)
            {
                // Only 404 is turned into "no update"; every other status and network failures
                // still throw.
                return null; // обновлений нет — не ошибка
            }
        }

        /// <summary>Объявления для текущей версии.</summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<Notice>> NoticesAsync()
        {
            var path = "/updates/notices?platform=windows" +
                       $"&channel={Uri.EscapeDataString(Config.UpdateChannel)}" +
                       $"&version={Uri.EscapeDataString(Config.AppVersion)}";
            var resp = await Json<NoticeList>(Req(HttpMethod.Get, path)).ConfigureAwait(false);
            // Returns the list exactly as parsed; a response without "notices" yields an empty list.
            return resp.Notices;
        }

        // ---------- Sessions ----------

        /// <summary>Создать сессию записи. Возвращает session_id.</summary>
        public async System.Threading.Tasks.Task<string> CreateSessionAsync(string token)
        {
            var r = Req(HttpMethod.Post, "/sessions", token);
            // An empty JSON object is sent so the POST carries a JSON body and content type
            // instead of none.
            r.Content = JsonContent.Create(new { });
            // session_id может прийти числом — берём его текст как есть.
            using var doc = await Json<JsonDocument>(r).ConfigureAwait(false);
            // GetProperty throws KeyNotFoundException when "session_id" is absent, not
            // ApiException.
            var idEl = doc.RootElement.GetProperty("session_id");
            // A numeric id such as 42 becomes the text "42", keeping later session URLs identical
            // to the server's value.
            return idEl.ValueKind == JsonValueKind.Number
                ? idEl.GetRawText()
                : idEl.GetString()!;
        }

        /// <summary>Загрузить WAV-чанк сессии.</summary>
        public async System.Threading.Tasks.Task UploadChunkAsync(
            string token, string sessionId, byte[] wav)
        {
            // The session id goes into the path unescaped, so it must be URL-safe.
            var r = Req(HttpMethod.Post, $"/sessions/{sessionId}/upload", token);
            var mp = new MultipartFormDataContent();
            var file = new ByteArrayContent(wav);
            file.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");
            mp.Add(file, "file", "chunk.wav");
            r.Content = mp;
            // Uploads get 180 s, matching the client-wide ceiling, since a WAV chunk can take far
            // longer than the 15 s default.
            using var resp = await Send(r, 180).ConfigureAwait(false);
        }

        /// <summary>Завершить сессию.</summary>
        public async System.Threading.Tasks.Task EndSessionAsync(string token, string sessionId)
        {
            var r = Req(HttpMethod.Post, $"/sessions/{sessionId}/end", token);
            r.Content = JsonContent.Create(new { });
            // The response is only checked for success and disposed; its body is ignored.
            using var resp = await Send(r).ConfigureAwait(false);
        }

        // ---------- Device heartbeat ----------

        /// <summary>Heartbeat устройства: версия + состояние.</summary>
        public async System.Threading.Tasks.Task HeartbeatAsync(string token, string state)
        {
            var r = Req(HttpMethod.Post, "/devices/heartbeat", token);
            r.Content = JsonContent.Create(new
            {
                app_version = Config.AppVersion,
                recording_state = state,
            });
            using var resp = await Send(r).ConfigureAwait(false);
        }

        /// <summary>Признак сетевой ошибки (для блока «нет интернета» в UI).</summary>
        public static bool IsNetworkError(Exception e)
            => e is HttpRequestException or System.Threading.Tasks.TaskCanceledException
               || (e is ApiException a && (a.Status == 502 || a.Status == 504));
    }
}
