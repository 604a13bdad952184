/*
 * Sends authenticated HTTP requests to a configured site and turns transport failures and
 * non-success statuses into ApiFailure exceptions with user-facing messages. SendAsync first
 * resolves the route with Resolve, which refuses any target whose scheme, host or port differs
 * from the site. It then checks the key and token with ValidateSecret, adds them as headers, and
 * sends the request. A successful response is returned undisposed, so the caller owns it and must
 * dispose it; a failed one is disposed before the exception is thrown. One HttpClient with a
 * 60-second timeout serves every call on an instance and is released by Dispose.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace DesktopPdfSigner.Infrastructure
{
    /// <summary>
    /// Exception for a rejected or failed request; Status holds the HTTP code only when a response
    /// arrived, and stays 0 for bad addresses, missing secrets, timeouts and connection errors.
    /// </summary>
    public sealed class ApiFailure : Exception
    {
        public int Status { get; private set; }

        public ApiFailure(string message, int status = 0) : base(message)
        {
            Status = status;
        }
    }

    /// <summary>
    /// Sunucu istekleri: firma anahtarı X-Api-Key, kullanıcı tokenı Bearer başlığında gider; adresler sitenin dışına çıkamaz.
    /// </summary>
    public sealed class ApiTransport : IDisposable
    {
        private readonly HttpClient client;

        public ApiTransport(HttpMessageHandler handler = null)
        {
            client = handler == null ? new HttpClient() : new HttpClient(handler);
            // When this timeout elapses, HttpClient raises an OperationCanceledException that the
            // caller's token did not trigger, and SendAsync reports it as a timeout.
            client.Timeout = TimeSpan.FromSeconds(60);
        }

        /// <summary>
        /// content is a factory that runs only after the address and secrets pass, and may be null
        /// for a bodyless request; sendKey and sendToken can each drop a header, and a dropped
        /// value is not validated.
        /// </summary>
        public async Task<HttpResponseMessage> SendAsync(string website, string route, string apiKey, string token,
            HttpMethod method, Func<HttpContent> content, CancellationToken cancellation,
            bool sendToken = true, bool sendKey = true)
        {
            Uri uri = Resolve(website, route);
            using (var request = new HttpRequestMessage(method, uri))
            {
                if (sendKey)
                {
                    ValidateSecret(apiKey, "Firma API anahtarı");
                    request.Headers.Add("X-Api-Key", apiKey);
                }
                if (sendToken)
                {
                    ValidateSecret(token, "Kullanıcı oturumu");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                request.Headers.Accept.ParseAdd("application/json");
                if (content != null) request.Content = content();
                HttpResponseMessage response;
                // Caller cancellation is rethrown unchanged; any other cancellation is taken as
                // the client timeout, and a connection error becomes a connect failure with Status
                // 0.
                try
                {
                    response = await client.SendAsync(request, cancellation).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
                catch (OperationCanceledException)
                {
                    throw new ApiFailure("Sunucu zamanında yanıt vermedi. Bağlantıyı kontrol edip yeniden deneyin.");
                }
                catch (HttpRequestException)
                {
                    throw new ApiFailure("Sunucuya bağlanılamadı. Adresi ve ağ bağlantısını kontrol edin.");
                }
                // Statuses 401 and 403 get a message asking the user to log in again, and every
                // other non-2xx status gets a generic rejection; both keep the code in Status, and
                // the response is disposed because the caller never receives it.
                if (!response.IsSuccessStatusCode)
                {
                    int status = (int)response.StatusCode;
                    response.Dispose();
                    throw new ApiFailure(status == 401 || status == 403
                        ? "Sunucu isteği yetkisiz buldu (HTTP " + status + "). Yeniden giriş yapın."
                        : "Sunucu isteği reddetti (HTTP " + status + ").", status);
                }
                return response;
            }
        }

        /// <summary>
        /// Only absolute http or https site addresses are accepted.
        /// </summary>
        public static Uri Resolve(string website, string route)
        {
            Uri site;
            if (!Uri.TryCreate(website, UriKind.Absolute, out site) || (site.Scheme != "https" && site.Scheme != "http"))
                throw new ApiFailure("Site adresi geçersiz. Profil bilgisini kontrol edin.");
            // The trailing slash makes relative routes resolve beneath the site path, so a site
            // path /app with route api/x gives /app/api/x and not /api/x.
            if (!site.AbsoluteUri.EndsWith("/")) site = new Uri(site.AbsoluteUri + "/");
            Uri target;
            // Relative resolution also accepts absolute routes, and a route starting with /
            // replaces the site path, so the next check keeps the target on the site's scheme,
            // host and port but not under its path.
            if (string.IsNullOrWhiteSpace(route) || !Uri.TryCreate(site, route.Trim(), out target))
                throw new ApiFailure("İstek adresi geçersiz.");
            if (target.Scheme != site.Scheme || !string.Equals(target.Host, site.Host, StringComparison.OrdinalIgnoreCase) ||
                target.Port != site.Port)
                throw new ApiFailure("İstek adresi profil sitesinin dışında. İstek gönderilmedi.");
            return target;
        }

        /// <summary>
        /// Rejects null, empty or whitespace-only values, and values containing any whitespace or
        /// control character, such as a pasted key with a trailing newline, before they reach a
        /// header.
        /// </summary>
        public static void ValidateSecret(string value, string label)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ApiFailure(label + " eksik.");
            foreach (char c in value)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                    throw new ApiFailure(label + " geçersiz karakter içeriyor.");
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
