using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Anzeige-Result eines Connect-Sessions, von der UI (Startpage) pollbar.
/// </summary>
public sealed record PortalConnectStatusResult(
    string SessionId,
    string Status,
    string? Message,
    string? TenantIdentifier,
    string[]? Scopes,
    string? KeyName,
    DateTimeOffset ExpiresAt);

/// <summary>
/// OAuth-style Connect-Handshake zwischen Bridge und Portal.
///
/// <para>Flow:</para>
/// <list type="number">
///   <item>Bridge generiert <c>state</c> (≥32 Bytes random) und startet einen kurzlebigen
///   Loopback-HTTP-Listener auf einem freien Port im Bereich
///   <see cref="CallbackPortMin"/>..<see cref="CallbackPortMax"/>.</item>
///   <item>Bridge öffnet im üblichen Browser
///   <c>{PortalBaseUrl}/connect/{tool}?state={state}&amp;redirect_uri=http://127.0.0.1:{port}/callback</c>.</item>
///   <item>User loggt sich ins Portal ein (falls nicht schon) und bestätigt im Dialog.</item>
///   <item>Portal redirectet im Browser auf <c>http://127.0.0.1:{port}/callback?code=&lt;auth_code&gt;&amp;state={state}</c>.</item>
///   <item>Bridge-Listener nimmt <c>code</c> entgegen, prüft <c>state</c>, gibt einen
///   HTML-Erfolgsbildschirm zurück und macht im Hintergrund
///   <c>POST /integrations/v1/auth/exchange-code</c>.</item>
///   <item>Portal antwortet mit <c>{access_token, key_name, scopes, customer_code}</c>;
///   Bridge speichert den Key in den Connector-Settings und meldet Erfolg.</item>
/// </list>
/// <para>
/// Alle Schritte spiegeln sich in eine <see cref="IDisposable"/>-Session zurück, die von der
/// Startpage-UI mit <see cref="GetStatus(string)"/> gepollt wird. Der Listener selbst lebt
/// für maximal <see cref="SessionTimeout"/>.
/// </para>
/// <para>
/// Sicherheits-Invarianten:
/// <list type="bullet">
///   <item>Loopback-only (127.0.0.1) — kein externer HTTP-Surface.</item>
///   <item>State-Echo-Check gegen CSRF; Mismatch bricht Session ab.</item>
///   <item>Listener stoppt nach State-Match oder Timeout — Endpoint ist kein offener Webserver.</item>
///   <item>Key wird NIE in Log-Messages geloggt; UI zeigt ihn nicht nach erfolgreichem Exchange.</item>
/// </list>
/// </para>
/// </summary>
public sealed class PortalConnectFlowService : IPortalConnectFlowService, IDisposable
{
    /// <summary>Die feste Tool-Slug-Konstante, mit der sich die jeweilige Surface in der Connect-URL identifiziert.</summary>
    private const string ToolSlug = "lormevio-bridge";

    /// <summary>Lokales Port-Fenster für den Loopback-Listener.</summary>
    private const int CallbackPortMin = 7124;
    /// <summary>
    /// Inclusive upper bound: ReserveFreeLoopbackPort adds one because Random.Next excludes its
    /// maximum, giving 777 candidate ports.
    /// </summary>
    private const int CallbackPortMax = 7900;

    /// <summary>Maximale Lebenszeit eines Connect-Sessions (User-Time-Out + Browser-Login).</summary>
    private static readonly TimeSpan SessionTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Keyed by session id. StartAsync adds entries, Cancel and PruneExpiredSessions remove them,
    /// and Dispose clears the dictionary. The background callback task only changes the session
    /// object it was handed, so a finished or expired session stays readable here until pruning or
    /// cancellation removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectSession> _sessions = new ConcurrentDictionary<string, ConnectSession>();
    /// <summary>
    /// Read for the portal base URL at start and read again right before saving the exchanged key.
    /// </summary>
    private readonly IConnectorSettingsStore _settingsStore;
    private readonly IConnectorAdministrationService _adminService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<PortalConnectFlowService> _logger;

    public PortalConnectFlowService(
        IConnectorSettingsStore settingsStore,
        IConnectorAdministrationService adminService,
        IHttpClientFactory httpClientFactory,
        ILogger<PortalConnectFlowService> logger)
    {
        _settingsStore = settingsStore;
        _adminService = adminService;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Startet einen neuen Connect-Session, öffnet den Browser und registriert den Loopback-Listener.
    /// </summary>
    public async Task<PortalConnectStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Runs on each start, so sessions older than SessionTimeout are dropped and their
        // listeners closed before another port is chosen.
        PruneExpiredSessions();

        var settings = await _settingsStore.GetAsync(cancellationToken);
        var portalBaseUrl = settings.PortalBaseUrl?.TrimEnd('/') ?? "https://portal.example";

        // The port is only chosen here; HttpListener binds it a few lines later, and a failure
        // there is turned into an InvalidOperationException.
        var port = ReserveFreeLoopbackPort();
        // The id is only a dictionary key for UI polling, while the state travels through the
        // browser and must come back unchanged in the callback.
        var sessionId = GenerateUrlSafeToken(16);
        var state = GenerateUrlSafeToken(32);
        var redirectUri = $"http://127.0.0.1:{port}/callback";

        // URL für den Browser — der User landet zuerst auf dem Portal-Login (falls nicht schon
        // eingeloggt) und anschließend auf dem Connect-Confirm-Screen.
        var connectUrl = $"{portalBaseUrl}/connect/{ToolSlug}?state={Uri.EscapeDataString(state)}&redirect_uri={Uri.EscapeDataString(redirectUri)}";

        // Loopback-Listener starten BEVOR der Browser aufgemacht wird — sonst kann Portal-Redirect
        // schon vor der Listener-Bereitschaft feuern.
        var listener = new HttpListener();
        // The prefix repeats the host and port of redirectUri so the portal's redirect to
        // /callback falls under it.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        try
        {
            listener.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loopback-Listener für Connect-Flow konnte auf Port {Port} nicht gestartet werden.", port);
            // The listener is closed before rethrowing; no session has been registered yet, so
            // nothing else needs cleanup.
            listener.Close();
            throw new InvalidOperationException("Loopback-Listener konnte nicht gestartet werden: " + ex.Message, ex);
        }

        var session = new ConnectSession(sessionId, state, port, listener, portalBaseUrl, DateTimeOffset.UtcNow);
        // Registration happens before the browser opens and before the background task starts, so
        // GetStatus can already find the session as 'pending'.
        _sessions[sessionId] = session;

        _logger.LogInformation("Portal-Connect-Flow gestartet (SessionId={SessionId}, Port={Port}). Connect-URL geöffnet.", sessionId, port);

        // Browser asynchron öffnen — wir warten hier nicht auf den User.
        TryOpenBrowser(connectUrl);

        // Callback-Loop im Hintergrund starten. Antwortet auf State-Echo.
        _ = Task.Run(() => RunCallbackLoopAsync(session));

        // ExpiresAt is computed the same way as in ConnectSession.ToStatusResult, creation time
        // plus ten minutes; the returned ConnectUrl lets the caller show the link when no browser
        // opened.
        return new PortalConnectStartResult(
            SessionId: sessionId,
            ConnectUrl: connectUrl,
            CallbackPort: port,
            ExpiresAt: session.CreatedAt.Add(SessionTimeout));
    }

    /// <summary>Liefert den aktuellen Status einer Session; 'unknown' wenn die Session nicht (mehr) existiert.</summary>
    public PortalConnectStatusResult GetStatus(string sessionId)
    {
        // An unknown id (never issued, cancelled or pruned) yields status 'unknown' with ExpiresAt
        // set to now instead of an exception.
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            return new PortalConnectStatusResult(
                SessionId: sessionId,
                Status: "unknown",
                Message: "Session nicht bekannt oder bereits geschlossen.",
                TenantIdentifier: null,
                Scopes: null,
                KeyName: null,
                ExpiresAt: DateTimeOffset.UtcNow);
        }

        // Timeout-Check: abgelaufene Sessions als 'expired' markieren und den Listener schließen.
        if (session.Status is "pending" or "waiting" && DateTimeOffset.UtcNow > session.CreatedAt.Add(SessionTimeout))
        {
            // Only pending or waiting sessions past their deadline are expired here. The session
            // stays in the dictionary, so later polls keep seeing it until pruning or
            // cancellation.
            session.MarkExpired();
            // Dispose stops and closes the listener; it is idempotent, so the background task's
            // own Dispose later does nothing.
            session.Dispose();
        }

        return session.ToStatusResult();
    }

    /// <summary>Bricht eine Session ab — räumt den Listener und das Session-Objekt auf.</summary>
    public void Cancel(string sessionId)
    {
        // After removal GetStatus reports 'unknown' for this id; disposing stops the listener the
        // background task is waiting on. An unknown id is ignored.
        if (_sessions.TryRemove(sessionId, out var session))
        {
            session.MarkCancelled();
            session.Dispose();
        }
    }

    public void Dispose()
    {
        // Stops every listener still held; enumerating a ConcurrentDictionary while it may change
        // does not throw.
        foreach (var session in _sessions.Values)
        {
            session.Dispose();
        }
        _sessions.Clear();
    }

    /// <summary>
    /// Wartet auf genau einen Callback von Portal (nach Erfolg, Fehler oder Timeout), verarbeitet ihn
    /// und beendet danach den Listener. Die UI pollt das Ergebnis über <see cref="GetStatus(string)"/>.
    /// </summary>
    private async Task RunCallbackLoopAsync(ConnectSession session)
    {
        try
        {
            // Owns the ten-minute limit for the callback wait; it is separate from any caller
            // token because StartAsync returns before a callback can arrive.
            using var cts = new CancellationTokenSource(SessionTimeout);
            // Cancellation also stops the listener so the pending GetContextAsync is released, not
            // just abandoned by WaitAsync; errors from Stop are swallowed because the listener may
            // already be closed.
            using var registration = cts.Token.Register(() =>
            {
                try { session.Listener.Stop(); }
                catch { /* ignore */ }
            });

            HttpListenerContext? context;
            try
            {
                // Only the first request that reaches the listener is read; whatever it carries
                // decides the session, and the listener is disposed afterwards in finally.
                context = await session.Listener.GetContextAsync().WaitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                session.MarkExpired();
                return;
            }
            catch (HttpListenerException) when (cts.IsCancellationRequested)
            {
                // A listener stopped by the timeout registration may surface as
                // HttpListenerException instead of a cancellation; the filter treats it as expiry
                // only when the timer actually fired, other listener failures fall to the outer
                // catch.
                session.MarkExpired();
                return;
            }

            var query = context.Request.Url?.Query ?? string.Empty;
            // ParseQuery accepts the leading '?' and URL-decodes values; a repeated key is joined
            // into one comma-separated string by ToString, which then cannot equal the Base64url
            // state.
            var queryParams = QueryHelpers.ParseQuery(query);
            var receivedState = queryParams.TryGetValue("state", out var stateValues) ? stateValues.ToString() : null;
            var receivedCode = queryParams.TryGetValue("code", out var codeValues) ? codeValues.ToString() : null;
            var receivedError = queryParams.TryGetValue("error", out var errorValues) ? errorValues.ToString() : null;

            // Ordinal comparison of the echoed state; a missing state gives null and fails here
            // too. This check runs before error and code are looked at, so a request without the
            // right state can neither mark the session denied nor start an exchange.
            if (!string.Equals(receivedState, session.State, StringComparison.Ordinal))
            {
                _logger.LogWarning("Connect-Callback mit falschem state — Session {SessionId} wird abgebrochen.", session.SessionId);
                await WriteResponseAsync(context, "error", "Sicherheits-Fehler: state-Mismatch. Bitte starte den Connect-Flow neu.");
                session.MarkError("state_mismatch", "state aus Callback stimmt nicht mit dem Session-state ueberein.");
                return;
            }

            if (!string.IsNullOrWhiteSpace(receivedError))
            {
                // 'access_denied' gets a fixed text; any other error value is shown as received,
                // and BuildBrowserResponseHtml encodes it before it reaches the page.
                var message = receivedError == "access_denied"
                    ? "Verbindung wurde im Portal abgelehnt."
                    : "Portal-Fehler: " + receivedError;
                await WriteResponseAsync(context, "denied", message);
                session.MarkDenied(message);
                return;
            }

            // Reached only with a matching state and no error parameter.
            if (string.IsNullOrWhiteSpace(receivedCode))
            {
                await WriteResponseAsync(context, "error", "Portal hat keinen Code zurueckgegeben.");
                session.MarkError("no_code", "Portal hat keinen Code zurueckgegeben.");
                return;
            }

            // The browser answer is written before the exchange, so the page shows 'exchanging'
            // whatever the exchange later returns; the final outcome is only visible through
            // GetStatus.
            await WriteResponseAsync(context, "exchanging", "Code empfangen — Bridge holt jetzt den API-Key. Du kannst dieses Fenster schließen.");
            session.MarkExchanging();

            await ExchangeCodeAsync(session, receivedCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Connect-Flow Callback-Loop (SessionId={SessionId}) fehlgeschlagen.", session.SessionId);
            session.MarkError("listener_error", ex.Message);
        }
        finally
        {
            // Runs on every path, including early returns, so the listener stops after one request
            // or the timeout; a second Dispose from GetStatus or Cancel is a no-op.
            session.Dispose();
        }
    }

    /// <summary>Tauscht den vom Portal gelieferten Auth-Code gegen einen API-Key.</summary>
    private async Task ExchangeCodeAsync(ConnectSession session, string code)
    {
        try
        {
            // The timeout is set on this client instance to 30 seconds, and no CancellationToken
            // is passed to SendAsync, so that timeout is the only limit on the request.
            using var client = _httpClientFactory.CreateClient("portal-onboarding");
            client.Timeout = TimeSpan.FromSeconds(30);

            var url = $"{session.PortalBaseUrl}/integrations/v1/auth/exchange-code";
            // The state is sent again with the code; the web serializer options keep the property
            // names 'code' and 'state' as they are.
            var payload = new { code, state = session.State };
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = JsonContent.Create(payload, options: ExchangeSerializerOptions);

            using var response = await client.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();

            // The raw body goes only to the warning log, while the session message carries
            // ExtractErrorMessage's short form, e.g. 'Portal-Antwort 400: ' followed by
            // error.message.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Connect-Exchange fehlgeschlagen ({Status}): {Body}",
                    (int)response.StatusCode,
                    responseBody);

                session.MarkError(
                    "exchange_failed",
                    $"Portal-Antwort {(int)response.StatusCode}: " + ExtractErrorMessage(responseBody));
                return;
            }

            // A success body that is not JSON throws here and ends in the 'exchange_exception'
            // branch below.
            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;
            JsonElement data;
            if (!root.TryGetProperty("data", out data) || data.ValueKind == JsonValueKind.Null)
            {
                session.MarkError("exchange_no_data", "Portal hat kein 'data'-Feld zurueckgeliefert.");
                return;
            }

            // GetString throws for a value that is neither string nor null, which also lands in
            // the catch below; a JSON null yields null.
            var accessToken = data.TryGetProperty("access_token", out var t) ? t.GetString() : null;
            var keyName = data.TryGetProperty("key_name", out var kn) ? kn.GetString() : null;
            string[]? scopes = null;
            if (data.TryGetProperty("scopes", out var scopesEl) && scopesEl.ValueKind == JsonValueKind.Array)
            {
                // Null array entries become empty strings; non-string entries throw and end the
                // exchange as an exception.
                scopes = scopesEl.EnumerateArray()
                    .Select(e => e.GetString() ?? string.Empty)
                    .ToArray();
            }

            // The token is required; key_name and scopes are optional and only feed the log line
            // and the status result.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                session.MarkError("exchange_no_token", "Portal-Antwort enthielt keinen access_token.");
                return;
            }

            // Key + Customer in den persistenten Settings speichern.
            var settings = await _settingsStore.GetAsync(CancellationToken.None);
            // The stored tenant identifier is kept unless the response brings a non-blank string
            // customer_code, which replaces it after NormalizeTenantIdentifier.
            var tenantId = settings.TenantIdentifier;
            if (data.TryGetProperty("customer_code", out var customerCode)
                && customerCode.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(customerCode.GetString()))
            {
                tenantId = ConnectorSettings.NormalizeTenantIdentifier(customerCode.GetString());
            }

            // The record copy changes only ApiKey and TenantIdentifier; every other field comes
            // from the settings read just above rather than from the copy read in StartAsync.
            var updated = settings with
            {
                ApiKey = accessToken,
                TenantIdentifier = tenantId
            };

            // If saving throws, the catch below marks the session 'exchange_exception' and
            // MarkSuccess is never reached.
            await _adminService.SaveSettingsAsync(updated, CancellationToken.None);

            // Only the key name and the scope count are logged; the access token itself is not.
            _logger.LogInformation(
                "Connect-Flow erfolgreich (SessionId={SessionId}, KeyName={KeyName}, Scopes={ScopeCount}).",
                session.SessionId,
                keyName,
                scopes?.Length ?? 0);

            // Success is set only after the save call returned without error.
            session.MarkSuccess(tenantId, scopes, keyName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Connect-Flow Exchange (SessionId={SessionId}) fehlgeschlagen.", session.SessionId);
            session.MarkError("exchange_exception", ex.Message);
        }
    }

    /// <summary>Schreibt eine minimale HTML-Erfolgs-/Fehler-Seite zurück an den Browser, damit der User ein klares Feedback hat.</summary>
    private static async Task WriteResponseAsync(HttpListenerContext context, string status, string message)
    {
        // Every status gets HTTP 200, since the page text carries the outcome; failures while
        // writing, such as a closed browser tab, are swallowed so they never change the session
        // status.
        try
        {
            var html = BuildBrowserResponseHtml(status, message);
            var bytes = Encoding.UTF8.GetBytes(html);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            // ContentLength64 was set to the UTF-8 byte count, not the character count, so umlauts
            // in the text are counted correctly before the stream is closed.
            context.Response.OutputStream.Close();
        }
        catch
        {
            // Browser-Response ist Best-Effort — wenn der User das Fenster schon geschlossen hat, ok.
        }
    }

    private static string BuildBrowserResponseHtml(string status, string message)
    {
        // Maps the status to the badge colour; any other value gets the green default.
        var accent = status switch
        {
            "exchanging" => "#2563eb",
            "denied" => "#d97706",
            "error" => "#dc2626",
            _ => "#16a34a"
        };
        // Both values are HTML-encoded because the message can contain the error parameter taken
        // from the callback URL.
        var statusLabel = WebUtility.HtmlEncode(status.ToUpperInvariant());
        var encodedMessage = WebUtility.HtmlEncode(message);
        // With the $$ prefix only double braces interpolate, so the single braces of the CSS stay
        // literal.
        return $$"""
<!doctype html>
<html lang="de"><head><meta charset="utf-8"><title>LormeVio Bridge — Verbindung</title>
<style>
  body{font-family:system-ui,sans-serif;background:#f8fafc;color:#1e293b;margin:0;padding:2rem;display:flex;justify-content:center;align-items:center;min-height:100vh;}
  .card{background:#fff;border-radius:1rem;box-shadow:0 4px 24px rgba(0,0,0,0.08);padding:2.5rem;max-width:32rem;}
  .badge{display:inline-block;padding:0.25rem 0.75rem;border-radius:9999px;font-size:0.75rem;font-weight:600;color:#fff;background:{{accent}};margin-bottom:1rem;}
  h1{font-size:1.25rem;margin:0 0 0.75rem;}
  p{color:#475569;line-height:1.5;margin:0;}
  .hint{margin-top:1.5rem;font-size:0.875rem;color:#94a3b8;}
</style></head>
<body><div class="card">
  <div class="badge">{{statusLabel}}</div>
  <h1>LormeVio Bridge — Portal-Verbindung</h1>
  <p>{{encodedMessage}}</p>
  <p class="hint">Du kannst dieses Fenster schließen und zur Bridge zurueckwechseln.</p>
</div></body></html>
""";
    }

    private static string ExtractErrorMessage(string responseBody)
    {
        // Prefers error.message, then error.code, when error is a JSON object; a body that is not
        // JSON or has neither string falls back to the raw text.
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            if (doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            {
                if (error.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
                {
                    return msg.GetString() ?? responseBody;
                }
                if (error.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String)
                {
                    return code.GetString() ?? responseBody;
                }
            }
        }
        catch
        {
            // Fall back to raw body.
        }

        // Raw fallback is capped at 200 characters: a 350-character body becomes its first 200
        // characters plus '...', a 150-character body is returned whole.
        return responseBody.Length > 200 ? responseBody[..200] + "..." : responseBody;
    }

    /// <summary>Sucht einen freien TCP-Port im Loopback-Bereich und gibt ihn zurück (der Prüf-Listener wird sofort wieder geschlossen — wir nehmen nur die Portnummer).</summary>
    private static int ReserveFreeLoopbackPort()
    {
        // Up to eight random picks from 7124..7900 before leaving the window.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var port = Random.Shared.Next(CallbackPortMin, CallbackPortMax + 1);
            if (TryProbePort(port))
            {
                return port;
            }
        }

        // Fallback: kernel-zugewiesener Port, der direkt wieder freigegeben wird.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the operating system choose, so this fallback port can lie outside the
        // CallbackPortMin..CallbackPortMax window.
        var kernelPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return kernelPort;
    }

    private static bool TryProbePort(int port)
    {
        try
        {
            // Start then Stop only shows the port could be bound at this moment; the socket is
            // released again, and any bind error, whatever its cause, counts as busy.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Generiert einen URL-safe Random-Token mit angegebener Byte-Länge (Base64url-kompatibel, RFC 4648 §5).</summary>
    private static string GenerateUrlSafeToken(int byteLength)
    {
        // Example: 32 bytes encode to 44 Base64 characters ending in one '=', trimmed to 43; 16
        // bytes give 24 characters ending in '==', trimmed to 22.
        Span<byte> buffer = stackalloc byte[byteLength];
        RandomNumberGenerator.Fill(buffer);
        return Convert.ToBase64String(buffer)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    private void TryOpenBrowser(string url)
    {
        try
        {
            // Exceptions from the launcher are logged as a warning rather than thrown, so
            // StartAsync still returns the connect URL.
            BrowserLauncher.TryOpenUrl(url);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Browser konnte nicht automatisch geöffnet werden — User muss URL manuell aufrufen.");
        }
    }

    private void PruneExpiredSessions()
    {
        // Example: a session created at 10:00 is removed by a prune at 10:11, whose cutoff is
        // 10:01. Age alone decides, so finished sessions, including successful ones, are dropped
        // too.
        var cutoff = DateTimeOffset.UtcNow.Add(-SessionTimeout);
        foreach (var (sessionId, session) in _sessions)
        {
            // TryRemove guards against a concurrent Cancel or prune removing the same entry; only
            // the caller that removed it disposes it.
            if (session.CreatedAt < cutoff && _sessions.TryRemove(sessionId, out var removed))
            {
                removed.Dispose();
            }
        }
    }

    /// <summary>
    /// Mutable state of one handshake, read by the polling UI and written by the background
    /// callback task; Status is the string GetStatus reports.
    /// </summary>
    private sealed class ConnectSession : IDisposable
    {
        public string SessionId { get; }
        public string State { get; }
        public int Port { get; }
        public HttpListener Listener { get; }
        public string PortalBaseUrl { get; }
        public DateTimeOffset CreatedAt { get; }

        /// <summary>
        /// Starts as 'pending'; the Mark methods move it to 'exchanging', 'success', 'denied',
        /// 'expired', 'cancelled' or 'error'.
        /// </summary>
        public string Status { get; private set; } = "pending";
        public string? Message { get; private set; }
        public string? TenantIdentifier { get; private set; }
        public string[]? Scopes { get; private set; }
        public string? KeyName { get; private set; }
        private bool _disposed;

        public ConnectSession(
            string sessionId,
            string state,
            int port,
            HttpListener listener,
            string portalBaseUrl,
            DateTimeOffset createdAt)
        {
            SessionId = sessionId;
            State = state;
            Port = port;
            Listener = listener;
            PortalBaseUrl = portalBaseUrl;
            CreatedAt = createdAt;
        }

        public void MarkExchanging() => Status = "exchanging";

        public void MarkSuccess(string? tenantId, string[]? scopes, string? keyName)
        {
            Status = "success";
            TenantIdentifier = tenantId;
            Scopes = scopes;
            KeyName = keyName;
        }

        public void MarkDenied(string message)
        {
            Status = "denied";
            Message = message;
        }

        /// <summary>
        /// Only non-final states become 'expired', so a timeout that fires after success, denial or
        /// error leaves that result in place.
        /// </summary>
        public void MarkExpired()
        {
            if (Status is "pending" or "waiting" or "exchanging")
            {
                Status = "expired";
                Message = "Session-Timeout (10 Min).";
            }
        }

        public void MarkCancelled() => Status = "cancelled";

        /// <summary>
        /// Overwrites any earlier status; the message is prefixed with the short code, e.g.
        /// 'no_code: Portal hat keinen Code zurueckgegeben.'
        /// </summary>
        public void MarkError(string code, string message)
        {
            Status = "error";
            Message = code + ": " + message;
        }

        /// <summary>
        /// ExpiresAt is creation time plus SessionTimeout, whatever the status.
        /// </summary>
        public PortalConnectStatusResult ToStatusResult() => new(
            SessionId,
            Status,
            Message,
            TenantIdentifier,
            Scopes,
            KeyName,
            CreatedAt.Add(SessionTimeout));

        public void Dispose()
        {
            // The flag makes repeat calls from the callback task, GetStatus, Cancel, pruning or
            // the service's Dispose do nothing.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Stop and Close are wrapped separately so a failing Stop still lets Close run.
            try { Listener.Stop(); }
            catch { /* ignore */ }
            try { Listener.Close(); }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Web defaults write camelCase property names; null values are left out of the exchange
    /// payload.
    /// </summary>
    private static readonly JsonSerializerOptions ExchangeSerializerOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
