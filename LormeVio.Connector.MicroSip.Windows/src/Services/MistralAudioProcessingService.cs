/*
 * Sends call recordings, transcripts and images to a Mistral-style HTTP API and turns the replies
 * into result objects for the connector. Each public method first loads the AI settings through
 * the resolver, and most of them check those settings with TryValidateSettings. The request is
 * then built with BuildUri and ApplyHeaders and sent over the shared HttpClient.
 * ParseResponseAsync turns the response into a MistralRequestResult, and ExtractChatContent pulls
 * the reply text out of the chat JSON. Exceptions thrown while a request runs become Fail results;
 * consent evaluation falls back to a local keyword heuristic instead. The input transcript is
 * never changed: summaries and smoothed text are returned next to it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// One HttpClient instance serves every request here. Each request is built with an absolute URI
/// from BuildUri, so this class sets no base address. The settings resolver is called again in
/// every public method, so changed settings take effect on the next call.
/// </summary>
public sealed class MistralAudioProcessingService(
    HttpClient httpClient,
    IConnectorAiSettingsResolver aiSettingsResolver,
    ILogger<MistralAudioProcessingService> logger) : IMistralAudioProcessingService
{
    /// <summary>
    /// Never sent. The prompt actually sent is settings.MistralSummaryPrompt. This text serves only
    /// as the reference for the "mistralSummaryPromptCustom" metadata flag in
    /// ProcessRecordingAsync.
    /// </summary>
    private const string DefaultSummaryPrompt = "Fasse das folgende Gespräch stichpunktartig auf Deutsch zusammen. Liefere 4 bis 8 knappe Bulletpoints, jede Zeile beginnt mit '- ' (Bindestrich + Leerzeichen). Keine Einleitung, kein Schlusssatz, keine Meta-Kommentare. Erfinde nichts, nur Fakten aus dem Transkript.";

    /// <summary>
    /// Like DefaultSummaryPrompt, this is used only for an ordinal comparison. Any difference from
    /// settings.MistralSmoothingPrompt, even in whitespace, marks the smoothing prompt as custom in
    /// the metadata.
    /// </summary>
    private const string DefaultSmoothingPrompt = "Du korrigierst ein Gespraechstranskript auf Deutsch. Glaette den Text, korrigiere offensichtliche Erkennungsfehler, aendere aber keine Fakten und erfinde nichts.";

    /// <summary>
    /// Used only when ParseResponseAsync deserializes a typed payload, which here is
    /// TranscriptionResponse. The case-insensitive matching lets JSON fields such as "text" bind to
    /// Text.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// SendChatCompletionAsync turns each message into an anonymous object with "role" and
    /// "content" fields. Content is therefore always a plain string, which is why image analysis
    /// builds its own payload.
    /// </summary>
    private sealed record ChatMessage(string Role, string Content);

    /// <summary>
    /// The JSON body of the transcription endpoint. Only Text is read afterwards. The empty-string
    /// initializers apply when a field is missing from the reply.
    /// </summary>
    private sealed class TranscriptionResponse
    {
        public string Model { get; init; } = string.Empty;

        public string Text { get; init; } = string.Empty;

        public string? Language { get; init; }
    }


    /// <summary>
    /// Prüft die konfigurierten Mistral-Einstellungen direkt gegen einen kurzen Mistral-Chatlauf.
    /// Dadurch kann die Konnector-UI den Verbindungstest ohne zusätzlichen Client-Umweg ausführen.
    /// </summary>
    public async Task<ConnectorActionResult> TestConnectionAsync(CancellationToken cancellationToken)
    {
        // allowWhenDisabled is false here, so the test fails while EnableRecordingTranscription is
        // off, even when the key and URL are set.
        var settings = await aiSettingsResolver.GetResolvedSettingsAsync(cancellationToken);
        if (!TryValidateSettings(settings, allowWhenDisabled: false, out var validationMessage))
        {
            return ConnectorActionResult.Fail(validationMessage);
        }

        try
        {
            // Temperature 0 and a 16-token limit keep the reply to a short, repeatable answer. The
            // test only checks that some readable text comes back, not that it is literally "OK".
            var result = await SendChatCompletionAsync(
                settings,
                [
                    new ChatMessage("system", "Antworte ausschließlich mit OK."),
                    new ChatMessage("user", "Verbindungstest für die Audio-Nachbearbeitung.")
                ],
                temperature: 0,
                maxTokens: 16,
                cancellationToken);

            // A non-success status, with the body detail from ParseResponseAsync, is passed to the
            // UI together with the HTTP metadata.
            if (!result.Success)
            {
                return ConnectorActionResult.Fail(result.Message, result.Metadata);
            }

            // A 2xx response alone does not count as success. The reply must also contain
            // non-blank text in its choices.
            var content = ExtractChatContent(result.Payload);
            if (string.IsNullOrWhiteSpace(content))
            {
                return ConnectorActionResult.Fail("Mistral hat auf den Verbindungstest ohne lesbaren Text geantwortet.", result.Metadata);
            }

            // The HTTP metadata is copied into a new case-insensitive dictionary, because the
            // result metadata is read-only, and the reply is added as "mistralReply".
            var metadata = new Dictionary<string, string>(result.Metadata ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
            {
                ["mistralReply"] = content.Trim()
            };

            return ConnectorActionResult.Ok("Mistral-Verbindung erfolgreich aufgebaut.", metadata);
        }
        catch (Exception ex)
        {
            // This catches network errors, URI errors from BuildUri, invalid JSON from
            // JsonDocument.Parse and cancellation alike, so a cancelled token also ends as a Fail
            // result rather than an exception.
            logger.LogWarning(ex, "Mistral connection test failed.");
            return ConnectorActionResult.Fail($"Mistral-Verbindung fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs transcription, then an optional summary, then optional smoothing. All steps read the
    /// same raw transcript, so the summary never sees the smoothed text. forceSmoothingAndSummary
    /// runs both extra steps whatever the settings say. allowWhenDisabled skips only the
    /// EnableRecordingTranscription check.
    /// </summary>
    public async Task<MistralRecordingProcessingResult> ProcessRecordingAsync(
        string filePath,
        CallRecordingUploadRequest recording,
        CancellationToken cancellationToken,
        bool allowWhenDisabled = false,
        bool forceSmoothingAndSummary = false)
    {
        var settings = await aiSettingsResolver.GetResolvedSettingsAsync(cancellationToken);
        if (!TryValidateSettings(settings, allowWhenDisabled, out var validationMessage))
        {
            return MistralRecordingProcessingResult.Fail(validationMessage);
        }

        // The file is checked before any HTTP call, so a missing file costs no request. A file
        // deleted after this check makes File.OpenRead throw, and the catch below handles that.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return MistralRecordingProcessingResult.Fail("Die Audio-Datei für die Mistral-Verarbeitung wurde nicht gefunden.");
        }

        try
        {
            // The upload is a multipart form built by BuildTranscriptionContent. Its failure
            // message carries the "Mistral-Transkription fehlgeschlagen" prefix.
            var transcriptionResponse = await SendTranscriptionAsync(settings, filePath, cancellationToken);
            if (!transcriptionResponse.Success)
            {
                return MistralRecordingProcessingResult.Fail(transcriptionResponse.Message, transcriptionResponse.Metadata);
            }

            // ParseResponseAsync never returns a null payload on success; the null-conditional
            // operators only guard Text being null in the JSON.
            var transcriptText = transcriptionResponse.Payload?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(transcriptText))
            {
                return MistralRecordingProcessingResult.Fail("Mistral hat kein Transkript für die Audio-Datei geliefert.", transcriptionResponse.Metadata);
            }

            // Glättung und Zusammenfassung werden optional erzeugt. Das Transkript bleibt
            // in jedem Fall unverändert und ist damit weiterhin die bestehende Standardspeicherung.
            string? summaryText = null;
            // Summary runs before smoothing. If the summary call fails, the method returns Fail at
            // once: smoothing is skipped and the transcript already received is not returned.
            if (settings.MistralCreateSummary || forceSmoothingAndSummary)
            {
                var summaryResponse = await SendChatCompletionAsync(
                    settings,
                    [
                        new ChatMessage("system", settings.MistralSummaryPrompt),
                        new ChatMessage("user", BuildTranscriptPrompt(recording, transcriptText))
                    ],
                    temperature: 0.1,
                    maxTokens: 400,
                    cancellationToken);

                if (!summaryResponse.Success)
                {
                    return MistralRecordingProcessingResult.Fail(summaryResponse.Message, summaryResponse.Metadata);
                }

                // An empty summary reply is accepted here and later becomes null in the result.
                // CreateSummaryAsync treats the same case as a failure.
                summaryText = ExtractChatContent(summaryResponse.Payload);
            }

            string? correctedText = null;
            if (settings.MistralSmoothTranscript || forceSmoothingAndSummary)
            {
                // The 2400-token limit is six times the summary limit, because this call returns
                // the full rewritten transcript, not a handful of bullet points.
                var correctionResponse = await SendChatCompletionAsync(
                    settings,
                    [
                        new ChatMessage("system", settings.MistralSmoothingPrompt),
                        new ChatMessage("user", BuildTranscriptPrompt(recording, transcriptText))
                    ],
                    temperature: 0.05,
                    maxTokens: 2400,
                    cancellationToken);

                if (!correctionResponse.Success)
                {
                    return MistralRecordingProcessingResult.Fail(correctionResponse.Message, correctionResponse.Metadata);
                }

                correctedText = ExtractChatContent(correctionResponse.Payload);
            }

            // Only the transcription response's HTTP metadata is kept. Status and endpoint data
            // from the summary and smoothing calls are not merged in.
            var metadata = new Dictionary<string, string>(transcriptionResponse.Metadata ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
            {
                ["mistralTranscriptionModel"] = settings.MistralTranscriptionModel,
                ["mistralTextModel"] = settings.MistralTextModel,
                ["mistralSummaryPromptCustom"] = string.Equals(settings.MistralSummaryPrompt, DefaultSummaryPrompt, StringComparison.Ordinal)
                    ? "false"
                    : "true",
                ["mistralSmoothingPromptCustom"] = string.Equals(settings.MistralSmoothingPrompt, DefaultSmoothingPrompt, StringComparison.Ordinal)
                    ? "false"
                    : "true"
            };

            // Blank summary or smoothing texts become null, so callers can tell "not produced"
            // from real text by checking for null alone.
            return MistralRecordingProcessingResult.Ok(
                "Mistral-Transkription erfolgreich abgeschlossen.",
                transcriptText,
                string.IsNullOrWhiteSpace(summaryText)
                    ? null
                    : summaryText.Trim(),
                string.IsNullOrWhiteSpace(correctedText)
                    ? null
                    : correctedText.Trim(),
                metadata);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Mistral processing failed for {FilePath}.", filePath);
            return MistralRecordingProcessingResult.Fail($"Mistral-Verarbeitung fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Erzeugt eine Zusammenfassung aus einem bereits vorliegenden Transkript.
    /// Damit kann eine rein deterministische Zusammenfassung automatisch optional
    /// mit Mistral nachgebessert werden, ohne die lokale Transkriptstruktur zu überschreiben.
    /// </summary>
    public async Task<MistralTextGenerationResult> CreateSummaryAsync(
        CallRecordingUploadRequest recording,
        string transcriptText,
        CancellationToken cancellationToken,
        bool allowWhenDisabled = false)
    {
        // By default this requires EnableRecordingTranscription. SmoothTranscriptAsync defaults
        // the other way.
        var settings = await aiSettingsResolver.GetResolvedSettingsAsync(cancellationToken);
        if (!TryValidateSettings(settings, allowWhenDisabled, out var validationMessage))
        {
            return MistralTextGenerationResult.Fail(validationMessage);
        }

        if (string.IsNullOrWhiteSpace(transcriptText))
        {
            return MistralTextGenerationResult.Fail("Für die KI-Zusammenfassung liegt noch kein Transkript vor.");
        }

        try
        {
            // Same prompt, temperature 0.1 and 400 tokens as the summary step in
            // ProcessRecordingAsync, so both paths send identical requests for the same
            // transcript.
            var result = await SendChatCompletionAsync(
                settings,
                [
                    new ChatMessage("system", settings.MistralSummaryPrompt),
                    new ChatMessage("user", BuildTranscriptPrompt(recording, transcriptText))
                ],
                temperature: 0.1,
                maxTokens: 400,
                cancellationToken);

            if (!result.Success)
            {
                return MistralTextGenerationResult.Fail(result.Message, result.Metadata);
            }

            var summaryText = ExtractChatContent(result.Payload);
            // Unlike ProcessRecordingAsync, a reply without text is reported as a failure here.
            if (string.IsNullOrWhiteSpace(summaryText))
            {
                return MistralTextGenerationResult.Fail("Mistral hat keine Zusammenfassung für das Transkript geliefert.", result.Metadata);
            }

            return MistralTextGenerationResult.Ok("KI-Zusammenfassung erfolgreich erstellt.", summaryText.Trim(), result.Metadata);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Mistral summary generation failed.");
            return MistralTextGenerationResult.Fail($"KI-Zusammenfassung fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Erzeugt eine geglättete, besser lesbare Variante aus einem vorhandenen Transkript.
    /// Wichtig ist, dass das Original nie überschrieben wird und die fachliche Bedeutung erhalten bleibt.
    /// </summary>
    public async Task<MistralTextGenerationResult> SmoothTranscriptAsync(
        CallRecordingUploadRequest recording,
        string transcriptText,
        CancellationToken cancellationToken,
        bool allowWhenDisabled = true)
    {
        // allowWhenDisabled defaults to true, so smoothing runs even while automatic recording
        // transcription is switched off, as long as the key and URL are present.
        var settings = await aiSettingsResolver.GetResolvedSettingsAsync(cancellationToken);
        if (!TryValidateSettings(settings, allowWhenDisabled, out var validationMessage))
        {
            return MistralTextGenerationResult.Fail(validationMessage);
        }

        if (string.IsNullOrWhiteSpace(transcriptText))
        {
            return MistralTextGenerationResult.Fail("Für die Textglättung liegt noch kein Transkript vor.");
        }

        try
        {
            // Uses temperature 0.05 and 2400 tokens, the same as the smoothing step in
            // ProcessRecordingAsync.
            var result = await SendChatCompletionAsync(
                settings,
                [
                    new ChatMessage("system", settings.MistralSmoothingPrompt),
                    new ChatMessage("user", BuildTranscriptPrompt(recording, transcriptText))
                ],
                temperature: 0.05,
                maxTokens: 2400,
                cancellationToken);

            if (!result.Success)
            {
                return MistralTextGenerationResult.Fail(result.Message, result.Metadata);
            }

            var smoothedText = ExtractChatContent(result.Payload);
            if (string.IsNullOrWhiteSpace(smoothedText))
            {
                return MistralTextGenerationResult.Fail("Mistral hat keinen geglätteten Text geliefert.", result.Metadata);
            }

            return MistralTextGenerationResult.Ok("Textglättung erfolgreich abgeschlossen.", smoothedText.Trim(), result.Metadata);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Mistral smoothing failed.");
            return MistralTextGenerationResult.Fail($"Textglättung fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Freier Textchat gegen Mistral ohne Bezug zu einer Aufzeichnung. Die AI-Einstellungen
    /// liegen vollständig im Konnector (gleiche Basis-URL wie STT/Zusammenfassung, ein
    /// Textmodell). Die Anfrage läuft konnectorseitig.
    /// </summary>
    public async Task<MistralTextGenerationResult> GenerateTextAsync(
        string prompt,
        string? modelOverride,
        CancellationToken cancellationToken)
    {
        var settings = await aiSettingsResolver.GetResolvedSettingsAsync(cancellationToken);
        try
        {
            // A single user message with no system prompt. Temperature 0.7 is well above the other
            // calls, so replies vary more between runs.
            var result = await SendChatCompletionAsync(
                settings,
                [
                    new ChatMessage("user", prompt)
                ],
                temperature: 0.7,
                maxTokens: 4096,
                cancellationToken);

            if (!result.Success)
            {
                return MistralTextGenerationResult.Fail(result.Message, result.Metadata);
            }

            var content = ExtractChatContent(result.Payload);
            if (string.IsNullOrWhiteSpace(content))
            {
                return MistralTextGenerationResult.Fail("Mistral hat eine leere Antwort geliefert.", result.Metadata);
            }

            // ExtractChatContent already trims, so the content is returned as extracted.
            return MistralTextGenerationResult.Ok("Text erfolgreich generiert.", content, result.Metadata);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Mistral text generation failed.");
            return MistralTextGenerationResult.Fail($"Textgenerierung fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Analysiert ein Bild (JPEG/PNG) mit einem Mistral Vision-Modell.
    /// </summary>
    public async Task<MistralTextGenerationResult> AnalyzeImageAsync(
        byte[] imageBytes,
        string prompt,
        CancellationToken cancellationToken)
    {
        var settings = await aiSettingsResolver.GetResolvedSettingsAsync(cancellationToken);
        // Image analysis is allowed while recording transcription is disabled. It still needs an
        // API key and base URL.
        if (!TryValidateSettings(settings, allowWhenDisabled: true, out var validationMessage))
        {
            return MistralTextGenerationResult.Fail(validationMessage);
        }

        // Rejected before Base64 encoding, so an empty buffer never reaches the service.
        if (imageBytes.Length == 0)
        {
            return MistralTextGenerationResult.Fail("Keine Bilddaten übergeben.");
        }

        try
        {
            // Falls back to the literal model name when no vision model is configured, because the
            // text model from SendChatCompletionAsync is not used here.
            var model = string.IsNullOrWhiteSpace(settings.MistralVisionModel)
                ? "mistral-small-latest"
                : settings.MistralVisionModel.Trim();

            // MIME-Typ anhand Magic-Bytes bestimmen
            var isPng = imageBytes.Length >= 4 &&
                imageBytes[0] == 0x89 && imageBytes[1] == 0x50 &&
                imageBytes[2] == 0x4E && imageBytes[3] == 0x47;
            // The data is labelled PNG only when its first four bytes match the checked values.
            // Every other buffer, including ones shorter than four bytes and non-JPEG formats, is
            // labelled JPEG.
            var mimeType = isPng ? "image/png" : "image/jpeg";
            // Base64 grows the data by a third: every 3 input bytes become 4 characters, so a 300
            // KB image adds about 400 KB to the JSON body.
            var dataUri = $"data:{mimeType};base64,{Convert.ToBase64String(imageBytes)}";

            // Built by hand because the message content is an array of a text part and an image
            // part, which ChatMessage cannot hold. No response_format is sent.
            var payload = new
            {
                model,
                messages = new[]
                {
                    new
                    {
                        role = "user",
                        content = new object[]
                        {
                            new { type = "text", text = prompt },
                            new { type = "image_url", image_url = new { url = dataUri } }
                        }
                    }
                },
                temperature = 0.2,
                max_tokens = 1000
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, BuildUri(settings.MistralBaseUrl, "/v1/chat/completions"))
            {
                Content = JsonContent.Create(payload)
            };
            ApplyHeaders(request, settings);

            using var response = await httpClient.SendAsync(request, cancellationToken);
            // JsonDocument is requested, so the chat reply is parsed the same way as in
            // SendChatCompletionAsync and ExtractChatContent can read it.
            var result = await ParseResponseAsync<JsonDocument>(response, "Mistral-Bildanalyse fehlgeschlagen", cancellationToken);

            if (!result.Success)
            {
                return MistralTextGenerationResult.Fail(result.Message, result.Metadata);
            }

            var content = ExtractChatContent(result.Payload);
            if (string.IsNullOrWhiteSpace(content))
            {
                return MistralTextGenerationResult.Fail("Mistral hat eine leere Antwort geliefert.", result.Metadata);
            }

            // On success the metadata is the token usage, not the HTTP status metadata. It is null
            // when the reply has no usage object.
            return MistralTextGenerationResult.Ok("Bildanalyse erfolgreich.", content, ExtractUsageMetadata(result.Payload));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Mistral image analysis failed.");
            return MistralTextGenerationResult.Fail($"Bildanalyse fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Bestimmt aus einer nativen Mistral-Antwort den Verbrauch an Input-Tokens
    /// (prompt_tokens), Output-Tokens (completion_tokens) und Gesamt-Tokens (total_tokens).
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ExtractUsageMetadata(JsonDocument? payload)
    {
        // Returns null unless "usage" is a JSON object. Each count is added only when present and
        // readable as an Int32.
        if (payload is null || !payload.RootElement.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Example: a usage object with 12 prompt, 30 completion and 42 total tokens yields
        // promptTokens=12, completionTokens=30 and totalTokens=42.
        var metadata = new Dictionary<string, string>();
        if (usage.TryGetProperty("prompt_tokens", out var promptTokens) && promptTokens.TryGetInt32(out var prompt))
        {
            metadata["promptTokens"] = prompt.ToString();
        }

        if (usage.TryGetProperty("completion_tokens", out var completionTokens) && completionTokens.TryGetInt32(out var completion))
        {
            metadata["completionTokens"] = completion.ToString();
        }

        if (usage.TryGetProperty("total_tokens", out var totalTokens) && totalTokens.TryGetInt32(out var total))
        {
            metadata["totalTokens"] = total.ToString();
        }

        // An empty dictionary is turned into null, so callers need only one check for "no usage
        // data".
        return metadata.Count > 0 ? metadata : null;
    }

    /// <summary>
    /// Prüft über ein Textmodell, ob in einem bereits vorhandenen Transkript eine Einwilligung der Gesprächsteilnehmer erkennbar ist.
    /// Die Connector-Runde selbst bleibt tolerant und verwendet bei Parse- oder Servicefehlern eine robuste Heuristik,
    /// damit die Aufzeichnung auch bei einer verzerrten KI-Auswertung lokal weiterverarbeitet werden kann.
    /// </summary>
    public async Task<RecordingConsentEvaluationResult> EvaluateRecordingConsentAsync(
        CallRecordingUploadRequest recording,
        string transcriptText,
        string? correctedText,
        string consentPrompt,
        CancellationToken cancellationToken)
    {
        // The corrected text, when non-blank, decides whether any text is present. The service
        // request below still receives both texts.
        var effectiveText = string.IsNullOrWhiteSpace(correctedText)
            ? transcriptText
            : correctedText;

        // With no usable text, the result is Unclear without metadata, and neither the service nor
        // the heuristic runs.
        if (string.IsNullOrWhiteSpace(effectiveText))
        {
            return RecordingConsentEvaluationResult.Unclear("Im Transkript ist keine belastbare Einwilligung erkennbar.");
        }

        var settings = await aiSettingsResolver.GetResolvedSettingsAsync(cancellationToken);
        // Invalid settings never block the evaluation. The heuristic decides, and the validation
        // message is recorded as fallbackReason.
        if (!TryValidateSettings(settings, allowWhenDisabled: true, out var validationMessage))
        {
            return EvaluateConsentFallback(transcriptText, correctedText, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["decisionSource"] = "heuristic",
                ["fallbackReason"] = validationMessage
            });
        }

        try
        {
            // Temperature 0 and 220 tokens ask for one short, repeatable JSON answer. The request
            // still sets response_format "text", so TryParseConsentResponse has to cut the JSON
            // out of any extra text.
            var result = await SendChatCompletionAsync(
                settings,
                [
                    new ChatMessage("system", "Du pruefst, ob alle relevanten Gesprächsteilnehmer einer Gespraechsaufzeichnung zustimmen. Bewerte nur klare Aussagen aus dem Transkript. Antworte ausschliesslich als JSON mit den Feldern decision, summary und evidence. decision muss genau einer von granted, denied oder unclear sein."),
                    new ChatMessage("user", BuildConsentPrompt(recording, transcriptText, correctedText, consentPrompt))
                ],
                temperature: 0,
                maxTokens: 220,
                cancellationToken);

            if (!result.Success)
            {
                // A failed request keeps its HTTP metadata and adds decisionSource "heuristic"
                // plus the error message, so the log shows why the heuristic decided.
                var failedMetadata = new Dictionary<string, string>(result.Metadata ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
                {
                    ["decisionSource"] = "heuristic",
                    ["fallbackReason"] = result.Message
                };

                return EvaluateConsentFallback(transcriptText, correctedText, failedMetadata);
            }

            var content = ExtractChatContent(result.Payload);
            if (TryParseConsentResponse(content, out var parsedDecision))
            {
                var metadata = new Dictionary<string, string>(result.Metadata ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
                {
                    ["decisionSource"] = "mistral"
                };

                // The with-expression keeps the parsed decision, summary and evidence, and
                // replaces only Metadata, marking the answer as coming from the service.
                return parsedDecision with
                {
                    Metadata = metadata
                };
            }

            // Reached when the reply has no parsable JSON object. The fixed reason
            // "response-parse-failed" tells this apart from transport errors.
            var fallbackMetadata = new Dictionary<string, string>(result.Metadata ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
            {
                ["decisionSource"] = "heuristic",
                ["fallbackReason"] = "response-parse-failed"
            };

            return EvaluateConsentFallback(transcriptText, correctedText, fallbackMetadata);
        }
        catch (Exception ex)
        {
            // Exceptions, including cancellation, also end in the heuristic, so this method
            // returns a decision rather than throwing once the settings are loaded.
            logger.LogWarning(ex, "Recording consent evaluation failed for {RecordingId}. Falling back to heuristic evaluation.", recording.ExternalRecordingId);
            return EvaluateConsentFallback(transcriptText, correctedText, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["decisionSource"] = "heuristic",
                ["fallbackReason"] = ex.Message
            });
        }
    }

    /// <summary>
    /// Disposing the request also disposes the multipart content and the file stream opened in
    /// BuildTranscriptionContent, so the audio file is released when this method returns.
    /// </summary>
    private async Task<MistralRequestResult<TranscriptionResponse>> SendTranscriptionAsync(
        ResolvedAiSettings settings,
        string filePath,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, BuildUri(settings.MistralBaseUrl, "/v1/audio/transcriptions"))
        {
            Content = BuildTranscriptionContent(settings, filePath)
        };

        ApplyHeaders(request, settings);
        // The response is disposed only after ParseResponseAsync has read the whole body as a
        // string.
        using var response = await httpClient.SendAsync(request, cancellationToken);
        return await ParseResponseAsync<TranscriptionResponse>(response, "Mistral-Transkription fehlgeschlagen", cancellationToken);
    }

    /// <summary>
    /// The shared path for every text request except image analysis. The model is always
    /// settings.MistralTextModel, and the raw JsonDocument is returned so ExtractChatContent can
    /// handle the different content shapes.
    /// </summary>
    private async Task<MistralRequestResult<JsonDocument>> SendChatCompletionAsync(
        ResolvedAiSettings settings,
        IReadOnlyCollection<ChatMessage> messages,
        double temperature,
        int maxTokens,
        CancellationToken cancellationToken)
    {
        // max_tokens and response_format use the API's snake_case names directly as anonymous
        // member names, because JsonContent.Create writes member names as they are written.
        var payload = new
        {
            model = settings.MistralTextModel,
            messages = messages.Select(message => new
            {
                role = message.Role,
                content = message.Content
            }).ToArray(),
            temperature,
            max_tokens = maxTokens,
            response_format = new
            {
                type = "text"
            }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, BuildUri(settings.MistralBaseUrl, "/v1/chat/completions"))
        {
            Content = JsonContent.Create(payload)
        };

        ApplyHeaders(request, settings);
        using var response = await httpClient.SendAsync(request, cancellationToken);
        return await ParseResponseAsync<JsonDocument>(response, "Mistral-Textverarbeitung fehlgeschlagen", cancellationToken);
    }

    /// <summary>
    /// Builds the form with "model", an optional "language" that is left out when blank so the
    /// service can detect the language, and "file" with the file's name. The file is opened here
    /// and stays open until the request is disposed.
    /// </summary>
    private static MultipartFormDataContent BuildTranscriptionContent(ResolvedAiSettings settings, string filePath)
    {
        var content = new MultipartFormDataContent();
        content.Add(new StringContent(settings.MistralTranscriptionModel), "model");

        if (!string.IsNullOrWhiteSpace(settings.MistralLanguage))
        {
            content.Add(new StringContent(settings.MistralLanguage), "language");
        }

        var stream = new StreamContent(File.OpenRead(filePath));
        // The content type comes only from the file extension; the audio data itself is not
        // inspected.
        stream.Headers.ContentType = MediaTypeHeaderValue.Parse(ResolveAudioContentType(filePath));
        content.Add(stream, "file", Path.GetFileName(filePath));
        return content;
    }

    /// <summary>
    /// Produces the header lines Richtung, Rufnummer, Start and DauerSekunden, then the two IDs
    /// only when they are non-blank, an empty line, "Transkript:" and the text. StartedAt uses the
    /// "O" round-trip format, so the time zone offset is kept.
    /// </summary>
    private static string BuildTranscriptPrompt(CallRecordingUploadRequest recording, string transcriptText)
    {
        var lines = new List<string>
        {
            $"Richtung: {recording.Direction}",
            $"Rufnummer: {recording.PhoneNumber}",
            $"Start: {recording.StartedAt:O}",
            $"DauerSekunden: {recording.DurationSeconds}"
        };

        if (!string.IsNullOrWhiteSpace(recording.ExternalCallId))
        {
            lines.Add($"ExternalCallId: {recording.ExternalCallId}");
        }

        if (!string.IsNullOrWhiteSpace(recording.ExternalRecordingId))
        {
            lines.Add($"ExternalRecordingId: {recording.ExternalRecordingId}");
        }

        // Lines are joined with Environment.NewLine, which gives CRLF on Windows. This sets the
        // line breaks the model sees.
        return string.Join(Environment.NewLine, lines) + Environment.NewLine + Environment.NewLine + "Transkript:" + Environment.NewLine + transcriptText;
    }

    /// <summary>
    /// The consent hint comes first, then the full transcript block from BuildTranscriptPrompt, and
    /// finally the trimmed corrected text under its own heading when present. The model therefore
    /// sees both versions, while the heuristic reads only one.
    /// </summary>
    private static string BuildConsentPrompt(
        CallRecordingUploadRequest recording,
        string transcriptText,
        string? correctedText,
        string consentPrompt)
    {
        var lines = new List<string>
        {
            $"Einwilligungs-Hinweis: {consentPrompt}",
            string.Empty,
            BuildTranscriptPrompt(recording, transcriptText)
        };

        if (!string.IsNullOrWhiteSpace(correctedText))
        {
            lines.Add(string.Empty);
            lines.Add("Korrigierter Text:");
            lines.Add(correctedText.Trim());
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static void ApplyHeaders(HttpRequestMessage request, ResolvedAiSettings settings)
    {
        // The key is sent as a Bearer token. TryValidateSettings rejects a blank key on every path
        // that calls it.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.MistralApiKey);
        // Each call gets a fresh HttpRequestMessage, so adding the Accept value never produces
        // duplicate headers.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    private static Uri BuildUri(string baseUrl, string relativePath)
    {
        // Trailing slashes are removed before the path is added, so a base URL ending in "/" or
        // "//" still gives exactly one slash before "v1". A relative or malformed base throws
        // UriFormatException, which the callers' catch blocks turn into Fail results.
        return new Uri(baseUrl.TrimEnd('/') + relativePath, UriKind.Absolute);
    }

    private static bool TryValidateSettings(ResolvedAiSettings settings, bool allowWhenDisabled, out string message)
    {
        // The enable flag is checked first, so a disabled connector reports "deaktiviert" even
        // when the key and URL are missing too.
        if (!allowWhenDisabled && !settings.EnableRecordingTranscription)
        {
            message = "Mistral-Verarbeitung ist deaktiviert.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(settings.MistralApiKey))
        {
            message = "Mistral-API-Key fehlt. Der Schlüssel wird ausschließlich vom GALSAZA-Portal bereitgestellt – siehe docs/PORTAL-AI-SETTINGS-CONTRACT.md (bitte an Portal-Entwickler weiterleiten).";
            return false;
        }

        if (string.IsNullOrWhiteSpace(settings.MistralBaseUrl))
        {
            message = "Mistral-URL fehlt.";
            return false;
        }

        // On success the message is empty. Callers only read it after a false return.
        message = string.Empty;
        return true;
    }

    private static async Task<MistralRequestResult<TPayload>> ParseResponseAsync<TPayload>(
        HttpResponseMessage response,
        string failurePrefix,
        CancellationToken cancellationToken)
    {
        // statusCode and reasonPhrase are always present, on success too. Example: a 429 response
        // gives statusCode "429".
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["statusCode"] = ((int)response.StatusCode).ToString(),
            ["reasonPhrase"] = response.ReasonPhrase ?? string.Empty
        };

        // HttpClient attaches the sent request to the response, which makes the final endpoint URI
        // available for the metadata.
        if (response.RequestMessage?.RequestUri is not null)
        {
            metadata["endpoint"] = response.RequestMessage.RequestUri.ToString();
        }

        // The body is read before the status check, so error bodies can go into the failure
        // message.
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // Den Mistral-Response-Body in die message packen, damit die
            // Connector-UI sieht, warum Mistral mit einem bestimmten Status ablehnt.
            string detail = string.IsNullOrWhiteSpace(content)
                ? $"{failurePrefix}: {(int)response.StatusCode} {response.ReasonPhrase}."
                : $"{failurePrefix}: {(int)response.StatusCode} {response.ReasonPhrase}. Detail: {content.Trim()}";
            return MistralRequestResult<TPayload>.Fail(detail, metadata);
        }

        // JsonDocument is parsed directly and not deserialized. The cast through object is needed
        // because a JsonDocument cannot be converted to an open TPayload directly. Invalid JSON
        // throws from either branch and reaches the caller's catch.
        var payload = typeof(TPayload) == typeof(JsonDocument)
            ? (TPayload?)(object?)JsonDocument.Parse(content)
            : JsonSerializer.Deserialize<TPayload>(content, SerializerOptions);
        // Only the typed branch can yield null here, for example when the body is the JSON literal
        // null.
        if (payload is null)
        {
            return MistralRequestResult<TPayload>.Fail($"{failurePrefix}: Antwort konnte nicht gelesen werden.", metadata);
        }

        return MistralRequestResult<TPayload>.Ok(payload, metadata);
    }

    /// <summary>
    /// Walks the choices in order and returns the first non-blank content, trimmed. A missing or
    /// non-array "choices" gives an empty string rather than an error.
    /// </summary>
    private static string ExtractChatContent(JsonDocument? payload)
    {
        if (payload is null || !payload.RootElement.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        foreach (var choice in choices.EnumerateArray())
        {
            if (!choice.TryGetProperty("message", out var message) || !message.TryGetProperty("content", out var content))
            {
                continue;
            }

            var extracted = ExtractContentValue(content);
            if (!string.IsNullOrWhiteSpace(extracted))
            {
                return extracted.Trim();
            }
        }

        return string.Empty;
    }

    private static string ExtractContentValue(JsonElement content)
    {
        // Handles a plain string, an object with a string "text", and arrays handled recursively.
        // Example: ["A", {"text":"B"}, {"type":"image"}] gives "A" and "B" joined by a newline,
        // because the entry without text yields an empty string and is filtered out.
        return content.ValueKind switch
        {
            JsonValueKind.String => content.GetString() ?? string.Empty,
            JsonValueKind.Object when content.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String => text.GetString() ?? string.Empty,
            JsonValueKind.Array => string.Join(Environment.NewLine, content.EnumerateArray().Select(ExtractContentValue).Where(value => !string.IsNullOrWhiteSpace(value))),
            _ => string.Empty
        };
    }

    private static string ResolveAudioContentType(string filePath)
    {
        // The extension is lower-cased first, so ".WAV" also maps to audio/wav. A path without an
        // extension falls to application/octet-stream.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return extension switch
        {
            ".wav" => "audio/wav",
            ".mp3" => "audio/mpeg",
            _ => "application/octet-stream"
        };
    }

    private static bool TryParseConsentResponse(string? content, out RecordingConsentEvaluationResult result)
    {
        // Preset so the out value is a defined Unclear result on every false return.
        result = RecordingConsentEvaluationResult.Unclear("Im Transkript ist keine belastbare Einwilligung erkennbar.");
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        // Cuts the text from the first '{' to the last '}', so JSON wrapped in prose or code
        // fences still parses.
        var json = ExtractJsonObject(content);
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // GetString throws when "decision" is a number or an object, and TryGetProperty throws
            // when the root is not an object. Both cases end in the catch and lead to the
            // heuristic.
            var decision = NormalizeConsentDecision(root.TryGetProperty("decision", out var decisionElement)
                ? decisionElement.GetString()
                : null);
            var summary = root.TryGetProperty("summary", out var summaryElement) && summaryElement.ValueKind == JsonValueKind.String
                ? summaryElement.GetString()?.Trim()
                : null;
            var evidence = root.TryGetProperty("evidence", out var evidenceElement) && evidenceElement.ValueKind == JsonValueKind.String
                ? evidenceElement.GetString()?.Trim()
                : null;

            // A missing or blank summary is replaced by a standard sentence for the normalized
            // decision, so the result always carries a summary.
            var resolvedSummary = string.IsNullOrWhiteSpace(summary)
                ? decision switch
                {
                    "granted" => "Die Gesprächsteilnehmer haben der Aufzeichnung zugestimmt.",
                    "denied" => "Im Transkript ist eine Ablehnung der Aufzeichnung erkennbar.",
                    _ => "Im Transkript ist keine belastbare Einwilligung erkennbar."
                }
                : summary;

            result = decision switch
            {
                "granted" => RecordingConsentEvaluationResult.Granted(resolvedSummary, evidence),
                "denied" => RecordingConsentEvaluationResult.Denied(resolvedSummary, evidence),
                _ => RecordingConsentEvaluationResult.Unclear(resolvedSummary, evidence)
            };

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static RecordingConsentEvaluationResult EvaluateConsentFallback(
        string transcriptText,
        string? correctedText,
        IReadOnlyDictionary<string, string>? metadata)
    {
        var effectiveText = string.IsNullOrWhiteSpace(correctedText)
            ? transcriptText
            : correctedText;

        // The text is normalized once, and both phrase lists are matched against this lower-cased,
        // umlaut-folded form.
        var normalizedText = NormalizeConsentText(effectiveText);
        // Denial phrases are checked before consent phrases, so a text containing both yields
        // Denied. Matching is whole-word search on normalized text, so "nicht
        // einverstanden" also contains "einverstanden"; this order is what keeps that case a
        // denial.
        var deniedMatches = FindConsentMatches(
            normalizedText,
            "nicht einverstanden",
            "keine aufzeichnung",
            "bitte nicht aufzeichnen",
            "ich widerspreche",
            "ich lehne ab",
            "nicht zustimmen",
            "nein");
        // Example: "Nein, bitte nicht aufzeichnen" normalizes to lower case and matches "bitte
        // nicht aufzeichnen" and "nein", in list order. The evidence is "bitte nicht aufzeichnen,
        // nein".
        if (deniedMatches.Length > 0)
        {
            return RecordingConsentEvaluationResult.Denied(
                "Im Transkript ist eine Ablehnung der Aufzeichnung erkennbar.",
                string.Join(", ", deniedMatches),
                metadata);
        }

        var grantedMatches = FindConsentMatches(
            normalizedText,
            "ich stimme zu",
            "wir stimmen zu",
            "einverstanden",
            "aufzeichnung ist okay",
            "aufzeichnung ist in ordnung",
            "sie duerfen aufzeichnen",
            "kann aufgezeichnet werden",
            "ja");
        // Example: "Ja, ich bin einverstanden" matches no denial phrase, then matches
        // "einverstanden" and "ja". The evidence is "einverstanden, ja".
        if (grantedMatches.Length > 0)
        {
            return RecordingConsentEvaluationResult.Granted(
                "Im Transkript ist eine Zustimmung zur Aufzeichnung erkennbar.",
                string.Join(", ", grantedMatches),
                metadata);
        }

        // No phrase from either list matched, so no evidence is given; only the metadata is passed
        // through.
        return RecordingConsentEvaluationResult.Unclear(
            "Im Transkript ist keine eindeutige Zustimmung zur Aufzeichnung erkennbar.",
            metadata: metadata);
    }

    /// <summary>
    /// Returns each phrase found as whole words in the text, in list order, with duplicates
    /// removed. An empty or blank text yields an empty array.
    /// </summary>
    private static string[] FindConsentMatches(string normalizedText, params string[] phrases)
    {
        // Phrases match only at word boundaries, so short phrases do not match inside longer words.
        return phrases
            .Where(phrase => Regex.IsMatch(normalizedText, $@"\b{Regex.Escape(phrase)}\b"))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    private static string NormalizeConsentText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Lower-casing comes before the replacements, so capital umlauts such as Ä are folded too.
        // Each umlaut becomes its single base vowel, for example ü to u, while ß becomes "ss".
        return value
            .Trim()
            .ToLowerInvariant()
            .Replace('ä', 'a')
            .Replace('ö', 'o')
            .Replace('ü', 'u')
            .Replace("ß", "ss");
    }

    private static string NormalizeConsentDecision(string? rawDecision)
    {
        var normalized = string.IsNullOrWhiteSpace(rawDecision)
            ? "unclear"
            : rawDecision.Trim().ToLowerInvariant();

        // Case and surrounding spaces are ignored. Example: " Yes " maps to "granted". Null, blank
        // or any unknown value maps to "unclear".
        return normalized switch
        {
            "granted" or "yes" or "approved" => "granted",
            "denied" or "no" or "rejected" => "denied",
            _ => "unclear"
        };
    }

    private static string ExtractJsonObject(string content)
    {
        var trimmed = content.Trim();
        // Taking the last '}' keeps nested objects whole. Example: a fenced block containing
        // {"decision":"granted"} gives just that object.
        var startIndex = trimmed.IndexOf('{');
        var endIndex = trimmed.LastIndexOf('}');
        // A text with no braces, or with the last '}' before the first '{', gives an empty string,
        // and TryParseConsentResponse then returns false.
        if (startIndex < 0 || endIndex <= startIndex)
        {
            return string.Empty;
        }

        return trimmed[startIndex..(endIndex + 1)];
    }

    /// <summary>
    /// Ok carries an empty message and Fail a default payload. Callers check Success before they
    /// read Payload or Message.
    /// </summary>
    private sealed record MistralRequestResult<TPayload>(
        bool Success,
        string Message,
        TPayload? Payload,
        IReadOnlyDictionary<string, string>? Metadata)
    {
        public static MistralRequestResult<TPayload> Ok(TPayload payload, IReadOnlyDictionary<string, string>? metadata)
        {
            return new MistralRequestResult<TPayload>(true, string.Empty, payload, metadata);
        }

        public static MistralRequestResult<TPayload> Fail(string message, IReadOnlyDictionary<string, string>? metadata)
        {
            return new MistralRequestResult<TPayload>(false, message, default, metadata);
        }
    }
}
