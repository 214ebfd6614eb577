// Stand-in for the Mistral AI service (the server behind the portal's mistralBaseUrl): a small
// ASP.NET Core app on 127.0.0.1 with only the two endpoints MistralAudioProcessingService calls. It is
// a plain stand-in, not a model: a transcription states the audio's format and length, and a chat
// answer repeats the last user message (its text, and the size of any image part), cut to max_tokens
// words. Every request needs a bearer key (the portal stand-in hands out "standin-mistral-key").
// Command line: --port N (default 7002), --api-key (any non-empty key when not given).
using System.Text.Json;

namespace LormeVio.Stubs.MistralStandIn;

public static class MistralStandInApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["port"] ?? "7002"}");
        var apiKey = builder.Configuration["api-key"];
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            var bearer = context.Request.Headers.Authorization.ToString();
            var key = bearer.StartsWith("Bearer ", StringComparison.Ordinal) ? bearer[7..].Trim() : string.Empty;
            if (key.Length == 0 || (apiKey is not null && key != apiKey))
            {
                context.Response.StatusCode = 401;
                await context.Response.WriteAsJsonAsync(new { message = "Unauthorized: API key missing or invalid." });
                return;
            }

            await next(context);
        });

        app.MapPost("/v1/audio/transcriptions", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form.Files.GetFile("file") is not { } file)
            {
                return Results.Json(new { message = "file is required" }, statusCode: 422);
            }

            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var language = form["language"].ToString();
            return Results.Json(new
            {
                model = form["model"].ToString(),
                text = $"Aufnahme {file.FileName}: {DescribeAudio(buffer.ToArray(), file.FileName)}.",
                language = language.Length == 0 ? null : language,
            });
        });

        app.MapPost("/v1/chat/completions", (JsonElement body) =>
        {
            var model = body.TryGetProperty("model", out var m) ? m.GetString() : null;
            var maxTokens = body.TryGetProperty("max_tokens", out var t) && t.TryGetInt32(out var max) ? max : 400;
            var prompt = body.GetProperty("messages").EnumerateArray()
                .LastOrDefault(message => message.GetProperty("role").GetString() == "user");
            var words = (prompt.ValueKind == JsonValueKind.Object ? Text(prompt.GetProperty("content")) : string.Empty)
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var answer = string.Join(' ', words.Take(Math.Max(1, maxTokens)));
            return Results.Json(new
            {
                id = Guid.NewGuid().ToString("N"),
                model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
                usage = new { prompt_tokens = words.Length, completion_tokens = Math.Min(words.Length, maxTokens), total_tokens = words.Length + Math.Min(words.Length, maxTokens) },
            });
        });

        return app;
    }

    /// <summary>The text of a message's content: a string, or the parts of an array (an image part by its size).</summary>
    private static string Text(JsonElement content) => content.ValueKind switch
    {
        JsonValueKind.String => content.GetString() ?? string.Empty,
        JsonValueKind.Array => string.Join(' ', content.EnumerateArray().Select(part =>
            part.TryGetProperty("text", out var text) ? text.GetString()
            : part.TryGetProperty("image_url", out var image) ? DescribeImage(image.GetProperty("url").GetString() ?? string.Empty)
            : null)),
        _ => string.Empty,
    };

    private static string DescribeImage(string dataUri)
    {
        var comma = dataUri.IndexOf(',');
        var type = dataUri.StartsWith("data:", StringComparison.Ordinal) && dataUri.IndexOf(';') is > 5 and var semicolon ? dataUri[5..semicolon] : "image";
        return $"[Bild {type}, {(comma < 0 ? 0 : (dataUri.Length - comma - 1) * 3 / 4)} Bytes]";
    }

    /// <summary>A WAV file by its header (format, rate, channels, length); anything else by its type and size.</summary>
    private static string DescribeAudio(byte[] data, string fileName)
    {
        if (data.Length >= 44 && data.AsSpan(0, 4).SequenceEqual("RIFF"u8) && data.AsSpan(8, 4).SequenceEqual("WAVE"u8))
        {
            int channels = 0, rate = 0, byteRate = 0, dataBytes = 0;
            for (var offset = 12; offset + 8 <= data.Length;)
            {
                var id = System.Text.Encoding.ASCII.GetString(data, offset, 4);
                var size = BitConverter.ToInt32(data, offset + 4);
                if (id == "fmt " && offset + 20 <= data.Length)
                {
                    (channels, rate, byteRate) = (BitConverter.ToInt16(data, offset + 10), BitConverter.ToInt32(data, offset + 12), BitConverter.ToInt32(data, offset + 16));
                }
                else if (id == "data")
                {
                    dataBytes = Math.Min(size, data.Length - offset - 8);
                }

                offset += 8 + size + (size & 1);
            }

            var seconds = byteRate > 0 ? (double)dataBytes / byteRate : 0;
            return $"WAV, {rate} Hz, {channels} Kanal/Kanäle, {seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} Sekunden";
        }

        var extension = Path.GetExtension(fileName).TrimStart('.').ToUpperInvariant();
        return $"{(extension.Length == 0 ? "Audio" : extension)}, {data.Length} Bytes";
    }
}
