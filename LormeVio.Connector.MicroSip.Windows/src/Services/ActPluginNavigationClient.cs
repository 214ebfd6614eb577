/*
 * Sends one navigation request over a local named pipe and turns the one-line JSON reply into a
 * ConnectorActionResult. The request is written as a single JSON line using web defaults
 * (camelCase names). One line is then read back and deserialized into the private response record.
 * Connecting and reading each get their own 4-second timeout linked to the caller's token, and
 * every exception is returned as a Fail result instead of being thrown.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Kommuniziert lokal mit dem ACT!-Plugin, damit die ACT!-Startseite denselben Datensatz
/// wie der Connector öffnet.
/// </summary>
public sealed class ActPluginNavigationClient : IActPluginNavigationClient
{
    /// <summary>
    /// The named-pipe server on the local machine (".") must listen under this exact name.
    /// </summary>
    private const string PipeName = "LormeVio.ActPlugin.Navigation";
    private static readonly JsonSerializerOptions SerializerOptions =
        new JsonSerializerOptions(JsonSerializerDefaults.Web);

    public async Task<ConnectorActionResult> OpenEntityAsync(ActPluginNavigationRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.EntityType) || string.IsNullOrWhiteSpace(request.EntityId))
        {
            return ConnectorActionResult.Fail("ACT!-Navigation benötigt Entity-Typ und Entity-ID.");
        }

        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            using var timeoutTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // This timeout covers only the connect; the write below takes no token.
            timeoutTokenSource.CancelAfter(TimeSpan.FromSeconds(4));
            await pipe.ConnectAsync(timeoutTokenSource.Token).ConfigureAwait(false);

            // Without a BOM, the line the server reads starts directly with JSON. AutoFlush sends
            // the line at once, and leaveOpen keeps disposing the writer from closing the pipe.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
            var payload = JsonSerializer.Serialize(request, SerializerOptions);
            await writer.WriteLineAsync(payload).ConfigureAwait(false);
            using var readTimeoutTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            readTimeoutTokenSource.CancelAfter(TimeSpan.FromSeconds(4));
            var line = await reader.ReadLineAsync(readTimeoutTokenSource.Token).ConfigureAwait(false);
            // A null line means the server closed the pipe without answering.
            if (string.IsNullOrWhiteSpace(line))
            {
                return ConnectorActionResult.Fail("ACT!-Plugin hat keine Navigationsantwort geliefert.");
            }

            var response = JsonSerializer.Deserialize<ActPluginNavigationResponse>(line, SerializerOptions);
            if (response is null)
            {
                return ConnectorActionResult.Fail("ACT!-Plugin lieferte keine lesbare Navigationsantwort.");
            }

            return response.Success
                ? ConnectorActionResult.Ok(response.Message)
                : ConnectorActionResult.Fail(response.Message);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when one of the 4-second timeouts fired. A cancellation by the caller
            // fails this filter and falls to the general catch below.
            return ConnectorActionResult.Fail("ACT!-Plugin hat nicht rechtzeitig auf die Navigation geantwortet.");
        }
        catch (Exception ex)
        {
            return ConnectorActionResult.Fail(
                $"ACT!-Plugin ist für die Navigation nicht erreichbar: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Web defaults read the properties "success" and "message" case-insensitively.
    /// </summary>
    private sealed record ActPluginNavigationResponse(bool Success, string Message);
}
