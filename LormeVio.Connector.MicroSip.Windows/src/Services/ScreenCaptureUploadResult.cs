/*
 * Uploads one screen capture to the configured endpoint and reports the outcome as a success flag
 * with a German message. Settings are read first, the file is located through
 * ScreenCaptureService, and the file is posted as a multipart form.
 * ScreenCaptureService.MarkUploaded is called only after a 2xx response. Expected failures come
 * back as results rather than exceptions.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed record ScreenCaptureUploadResult(bool Success, string Message);

/// <summary>
/// Lädt eine Bildschirmaufnahme als multipart/form-data (Felder "kind" und "file") an
/// ScreenCaptureUploadEndpointUrl hoch, mit ScreenCaptureUploadApiKey im Header
/// ScreenCaptureUploadApiKeyHeaderName, und vermerkt den Upload an der Aufnahme.
/// </summary>
public sealed class ScreenCaptureUploadService(
    HttpClient httpClient,
    ScreenCaptureService screenCaptureService,
    IConnectorSettingsStore settingsStore,
    ILogger<ScreenCaptureUploadService> logger)
{
    /// <summary>
    /// Returns Success false when no endpoint is set, the file cannot be resolved, the server
    /// answers non-2xx, or a network or IO error occurs.
    /// </summary>
    public async Task<ScreenCaptureUploadResult> UploadAsync(string kind, string file, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        // Only an absolute URI passes, so a null, empty or relative setting counts as "no upload
        // target".
        if (!Uri.TryCreate(settings.ScreenCaptureUploadEndpointUrl, UriKind.Absolute, out var endpoint))
        {
            return new ScreenCaptureUploadResult(false, "Für Bildschirmaufnahmen ist kein Upload-Ziel eingestellt.");
        }

        var path = screenCaptureService.ResolveCaptureFilePath(kind, file);
        if (path is null)
        {
            return new ScreenCaptureUploadResult(false, "Datei nicht gefunden.");
        }

        // Only HttpRequestException, IOException and a TaskCanceledException raised while the
        // caller's token is not cancelled (for example an HttpClient timeout) become failure
        // results. Caller cancellation and other exceptions propagate.
        try
        {
            // The file stream stays open until the end of the try block, after the response has
            // arrived, because the content reads from it during SendAsync.
            await using var stream = File.OpenRead(path);
            var fileContent = new StreamContent(stream);
            // The extension is compared in lower case; anything other than .png, .mp4 or .avi,
            // including .jpg or no extension, is sent as image/jpeg.
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".mp4" => "video/mp4",
                ".avi" => "video/x-msvideo",
                _ => "image/jpeg",
            });
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new MultipartFormDataContent { { new StringContent(kind), "kind" }, { fileContent, "file", Path.GetFileName(path) } },
            };
            // The key header is added only when a non-blank key is set; its value is not checked
            // against header syntax.
            if (!string.IsNullOrWhiteSpace(settings.ScreenCaptureUploadApiKey))
            {
                request.Headers.TryAddWithoutValidation(settings.ScreenCaptureUploadApiKeyHeaderName, settings.ScreenCaptureUploadApiKey);
            }

            using var response = await httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return new ScreenCaptureUploadResult(false, $"Upload fehlgeschlagen: HTTP {(int)response.StatusCode}.");
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            logger.LogWarning(exception, "Upload der Bildschirmaufnahme {Path} fehlgeschlagen.", path);
            return new ScreenCaptureUploadResult(false, "Upload fehlgeschlagen: " + exception.Message);
        }

        // The capture is marked by file name only, not by the full resolved path.
        screenCaptureService.MarkUploaded(kind, Path.GetFileName(path));
        logger.LogInformation("Bildschirmaufnahme {Path} hochgeladen.", path);
        return new ScreenCaptureUploadResult(true, "Bildschirmaufnahme hochgeladen.");
    }
}
