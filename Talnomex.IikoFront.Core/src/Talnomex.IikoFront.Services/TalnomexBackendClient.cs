/*
 * Sends each till request as JSON through one shared HttpClient and turns whatever happens into an
 * ApiOutcome. The three public calls differ only in path and fallback message. Post does the work:
 * it serializes, waits synchronously under TimeoutSeconds, and accepts any body that parses as the
 * response type, whatever the HTTP status.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Threading;
using Talnomex.IikoFront.Configuration;
using Talnomex.IikoFront.Models;
using Talnomex.IikoFront.Web;

namespace Talnomex.IikoFront.Services
{
    /// <summary>
    /// Клиент API сервера Talnomex: POST JSON на {baseUrl}api/till/…, общий секрет кафе — в заголовке.
    /// Никогда не бросает исключений: нет ответа, таймаут или HTTP-ошибка без нашего JSON —
    /// <see cref="ApiOutcome{TResponse}.Transport"/>; ответ сервера — <see cref="ApiOutcome{TResponse}.FromResponse"/>.
    /// </summary>
    internal sealed class TalnomexBackendClient : IDisposable
    {
        public const string SecretHeader = "X-Talnomex-Secret";
        public static readonly string PluginVersion = TalnomexVersion.Value;

        private const string TransportMessage = "Нет связи с сервером Talnomex. Проверьте интернет и повторите.";

        private readonly Uri baseUri;
        private readonly HttpClient http;

        public TalnomexBackendClient(TalnomexLocalConfig local)
        {
            if (local == null) throw new ArgumentNullException(nameof(local));
            // The trailing slash makes the relative paths append: a base ending in /app would
            // resolve api/till/guest to /api/till/guest, while /app/ gives /app/api/till/guest.
            baseUri = new Uri(local.BaseUrl.EndsWith("/", StringComparison.Ordinal) ? local.BaseUrl : local.BaseUrl + "/");
            TimeoutSeconds = local.BootstrapTimeoutSeconds;
            // The OR adds TLS 1.2 to the process-wide protocol set without removing any protocol
            // already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // There is no client-wide timeout, so the per-request token in Post is the only limit,
            // and a changed TimeoutSeconds applies from the next call.
            http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.Add(SecretHeader, local.SharedSecret);
        }

        /// <summary>Таймаут каждого запроса; до получения настроек кафе — bootstrapTimeoutSeconds из config.json.</summary>
        public int TimeoutSeconds { get; set; }

        public ApiOutcome<TillConfigResponse> FetchConfig(TillConfigRequest request)
        {
            return Post<TillConfigRequest, TillConfigResponse>("api/till/config", request, "Сервер Talnomex отклонил запрос настроек.");
        }

        public ApiOutcome<GuestResponse> Guest(GuestRequest request)
        {
            return Post<GuestRequest, GuestResponse>("api/till/guest", request, "Сервер Talnomex отклонил запрос о госте.");
        }

        public ApiOutcome<AccrualResponse> Accrue(AccrualRequest request)
        {
            var outcome = Post<AccrualRequest, AccrualResponse>("api/till/accrual", request, "Сервер Talnomex отклонил начисление.");
            // A successful answer flagged as duplicate is rewrapped as RecoveredDuplicate with its
            // own message; every other outcome passes through unchanged.
            return outcome.Succeeded && outcome.Response.Duplicate
                ? ApiOutcome<AccrualResponse>.RecoveredDuplicate(outcome.Response, "Это начисление сервер уже принял раньше.")
                : outcome;
        }

        private ApiOutcome<TResponse> Post<TRequest, TResponse>(string path, TRequest request, string fallbackMessage)
            where TResponse : class, IApiResponse
        {
            try
            {
                byte[] body;
                using (var memory = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(TRequest)).WriteObject(memory, request);
                    body = memory.ToArray();
                }

                // PostAsync buffers the whole body by default, so this timeout covers both the
                // response headers and the content.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(TimeoutSeconds)))
                using (var content = new ByteArrayContent(body))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // This call blocks the calling thread; a timeout surfaces as a cancellation
                    // exception and lands in the outer catch.
                    using (HttpResponseMessage response = http.PostAsync(new Uri(baseUri, path), content, cts.Token).GetAwaiter().GetResult())
                    {
                        byte[] answer = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        TResponse parsed;
                        // An empty body, an HTML error page or anything else the serializer cannot
                        // read becomes null. A 4xx or 5xx that carries Talnomex JSON still goes to
                        // FromResponse.
                        try
                        {
                            using (var stream = new MemoryStream(answer))
                            {
                                parsed = (TResponse)new DataContractJsonSerializer(typeof(TResponse)).ReadObject(stream);
                            }
                        }
                        catch (Exception)
                        {
                            parsed = null;
                        }

                        if (parsed == null)
                        {
                            return ApiOutcome<TResponse>.Transport(TransportMessage,
                                path + ": HTTP " + (int)response.StatusCode + " without a Talnomex answer");
                        }

                        return ApiOutcome<TResponse>.FromResponse(parsed, fallbackMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                // The cashier sees only TransportMessage; the exception type and message are kept
                // as the technical detail.
                return ApiOutcome<TResponse>.Transport(TransportMessage, path + ": " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }
}
