/*
 * Uploads a call recording to a configured HTTP endpoint and turns the reply into a transcription
 * result. ProcessRecordingAsync checks the endpoint and the file first. It then builds a multipart
 * POST through BuildUploadContent, adds an optional key header and sends it with the injected
 * HttpClient. TryParseUploadResponse reads the reply body either as plain text or as JSON, trying
 * several property names at the root and under "data". Each outcome, including thrown exceptions,
 * comes back as a failed or successful result rather than an exception, carrying a
 * case-insensitive metadata dictionary of status details.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed class ExternalRecordingTranscriptionService : IExternalRecordingTranscriptionService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ExternalRecordingTranscriptionService> _logger;

    public ExternalRecordingTranscriptionService(HttpClient httpClient, ILogger<ExternalRecordingTranscriptionService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// The checks run before anything is opened or sent: a blank endpoint, a non-absolute URL or a
    /// missing file each return a failure without a file handle or network call.
    /// </summary>
    public async Task<MistralRecordingProcessingResult> ProcessRecordingAsync(string filePath, CallRecordingUploadRequest recording, ConnectorSettings settings, CancellationToken cancellationToken)
    {
        var endpointUrl = settings.TranscriptionUploadEndpointUrl?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(endpointUrl))
        {
            return MistralRecordingProcessingResult.Fail("Der Upload-Endpoint für Server-Transkription fehlt. Bitte URL konfigurieren.");
        }

        // A relative value such as "/upload" fails here because UriKind.Absolute requires a scheme
        // and host.
        if (!Uri.TryCreate(endpointUrl, UriKind.Absolute, out var endpointUri))
        {
            return MistralRecordingProcessingResult.Fail("Der Upload-Endpoint für Server-Transkription ist ungültig. Bitte absolute URL konfigurieren.");
        }

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return MistralRecordingProcessingResult.Fail("Die Audio-Datei für den Upload wurde nicht gefunden.");
        }

        try
        {
            // Disposing the request also disposes its multipart content and the file stream opened
            // for it.
            using var request = new HttpRequestMessage(HttpMethod.Post, endpointUri);
            request.Content = BuildUploadContent(filePath, recording);
            // Both media types are offered because TryParseUploadResponse handles a JSON body as
            // well as a bare text body.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));
            ApplyApiKeyHeader(request, settings);

            // Network errors, timeouts and cancellation through the token surface here as
            // exceptions and end in the catch block below.
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // The body is read before the status is checked so that it can be attached to the
            // metadata of a failed response.
            var payload = await response.Content.ReadAsStringAsync(cancellationToken);
            // GetLeftPart(UriPartial.Path) keeps the scheme, host and path but drops the query, so
            // a query string on the endpoint is not copied into the metadata.
            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["transcriptionProvider"] = "server-upload",
                ["endpoint"] = endpointUri.GetLeftPart(UriPartial.Path),
                ["statusCode"] = ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture),
                ["reasonPhrase"] = response.ReasonPhrase ?? string.Empty
            };

            // For a non-2xx status, the trimmed body, when it is not blank, is kept under
            // responseBody for diagnosis.
            if (!response.IsSuccessStatusCode)
            {
                if (!string.IsNullOrWhiteSpace(payload))
                {
                    metadata["responseBody"] = payload.Trim();
                }

                return MistralRecordingProcessingResult.Fail("Server-Transkription per Upload ist fehlgeschlagen.", metadata);
            }

            // A parse failure and an empty transcript get separate messages; both return only the
            // HTTP metadata gathered above.
            if (!TryParseUploadResponse(payload, out var transcriptText, out var summaryText, out var smoothedText, out var responseMetadata))
            {
                return MistralRecordingProcessingResult.Fail("Die Antwort vom Upload-Endpoint konnte nicht als Transkript gelesen werden.", metadata);
            }

            if (string.IsNullOrWhiteSpace(transcriptText))
            {
                return MistralRecordingProcessingResult.Fail("Der Upload-Endpoint hat kein Transkript zurückgegeben.", metadata);
            }

            // Reply metadata overwrites existing keys, matched ignoring case, so a server field
            // named "StatusCode" replaces the HTTP status recorded above.
            foreach (var entry in responseMetadata)
            {
                metadata[entry.Key] = entry.Value;
            }

            return MistralRecordingProcessingResult.Ok(
                "Server-Transkription per Upload erfolgreich abgeschlossen.",
                transcriptText,
                summaryText,
                smoothedText,
                metadata);
        }
        catch (Exception ex)
        {
            // Cancellation is caught here too, so the caller receives a failed result with the
            // exception message instead of an OperationCanceledException.
            _logger.LogWarning(ex, "Server transcription upload failed for {RecordingId}.", recording.ExternalRecordingId);
            return MistralRecordingProcessingResult.Fail($"Server-Transkription per Upload fehlgeschlagen: {ex.Message}");
        }
    }

    private static MultipartFormDataContent BuildUploadContent(string filePath, CallRecordingUploadRequest recording)
    {
        // Null optional fields are sent as empty parts rather than left out. Timestamps use the
        // round-trip "O" format and numbers use invariant culture, so the text does not depend on
        // the machine's locale.
        var content = new MultipartFormDataContent
        {
            { new StringContent(recording.ExternalRecordingId), "externalRecordingId" },
            { new StringContent(recording.ExternalCallId ?? string.Empty), "externalCallId" },
            { new StringContent(recording.Direction ?? string.Empty), "direction" },
            { new StringContent(recording.PhoneNumber ?? string.Empty), "phoneNumber" },
            { new StringContent(recording.StartedAt.ToString("O", CultureInfo.InvariantCulture)), "startedAt" },
            { new StringContent(recording.EndedAt?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty), "endedAt" },
            { new StringContent(recording.DurationSeconds.ToString(CultureInfo.InvariantCulture)), "durationSeconds" }
        };

        // The file stays open and is read while the request is being sent; it is released when the
        // owning request is disposed.
        var fileStreamContent = new StreamContent(File.OpenRead(filePath));
        fileStreamContent.Headers.ContentType = MediaTypeHeaderValue.Parse(ResolveAudioContentType(filePath));
        content.Add(fileStreamContent, "file", Path.GetFileName(filePath));

        return content;
    }

    /// <summary>
    /// No header is added when the key is blank, and the header name falls back to X-Api-Key.
    /// TryAddWithoutValidation skips the strict checks on header format.
    /// </summary>
    private static void ApplyApiKeyHeader(HttpRequestMessage request, ConnectorSettings settings)
    {
        var apiKey = settings.TranscriptionUploadApiKey?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return;
        }

        var headerName = string.IsNullOrWhiteSpace(settings.TranscriptionUploadApiKeyHeaderName)
            ? "X-Api-Key"
            : settings.TranscriptionUploadApiKeyHeaderName.Trim();

        request.Headers.TryAddWithoutValidation(headerName, apiKey);
    }

    /// <summary>
    /// Returns false only for a blank body or malformed JSON. A non-blank body that does not start
    /// with "{" is taken whole as the transcript, so a JSON array would also become transcript
    /// text.
    /// </summary>
    private static bool TryParseUploadResponse(string payload, out string transcriptText, out string? summaryText, out string? smoothedText, out Dictionary<string, string> metadata)
    {
        transcriptText = string.Empty;
        summaryText = null;
        smoothedText = null;
        metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(payload))
        {
            return false;
        }

        var trimmedPayload = payload.Trim();
        if (!trimmedPayload.StartsWith("{", StringComparison.Ordinal))
        {
            transcriptText = trimmedPayload;
            return true;
        }

        try
        {
            using var document = JsonDocument.Parse(trimmedPayload);
            var root = document.RootElement;

            // The first non-blank match wins in the listed order. For example,
            // {"text":"a","data":{"transcript":"b"}} yields "a". If nothing matches, the
            // transcript stays empty and the caller reports it as missing.
            transcriptText = ReadString(root, "transcriptText")
                ?? ReadString(root, "transcript")
                ?? ReadString(root, "text")
                ?? ReadNestedString(root, "data", "transcriptText")
                ?? ReadNestedString(root, "data", "transcript")
                ?? string.Empty;

            summaryText = ReadString(root, "summaryText")
                ?? ReadString(root, "summary")
                ?? ReadNestedString(root, "data", "summaryText")
                ?? ReadNestedString(root, "data", "summary");

            smoothedText = ReadString(root, "smoothedText")
                ?? ReadString(root, "correctedText")
                ?? ReadString(root, "protocolText")
                ?? ReadNestedString(root, "data", "smoothedText")
                ?? ReadNestedString(root, "data", "correctedText")
                ?? ReadNestedString(root, "data", "protocolText");

            // String values are trimmed, numbers keep their raw JSON text and booleans become
            // "true" or "false". Null, object and array values and blank strings are dropped.
            if (root.TryGetProperty("metadata", out var metadataElement) && metadataElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in metadataElement.EnumerateObject())
                {
                    var value = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString(),
                        JsonValueKind.Number => property.Value.GetRawText(),
                        JsonValueKind.True => "true",
                        JsonValueKind.False => "false",
                        _ => null
                    };

                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        metadata[property.Name] = value.Trim();
                    }
                }
            }

            // JSON with no recognised field still counts as parsed; the empty transcript is
            // rejected by the caller instead.
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A missing property, a non-string kind or a blank value gives null, which lets the ?? chains
    /// move on to the next candidate name.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var value = property.GetString();
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Looks exactly one level deep; a "data" value that is not an object yields null.
    /// </summary>
    private static string? ReadNestedString(JsonElement element, string objectName, string propertyName)
    {
        if (!element.TryGetProperty(objectName, out var child) || child.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return ReadString(child, propertyName);
    }

    private static string ResolveAudioContentType(string path)
    {
        // The extension is compared in lower case, so ".WAV" maps to audio/wav; any other
        // extension is sent as application/octet-stream.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".wav" => "audio/wav",
            ".mp3" => "audio/mpeg",
            _ => "application/octet-stream",
        };
    }
}
