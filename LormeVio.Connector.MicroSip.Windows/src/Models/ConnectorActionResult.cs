namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record ConnectorActionResult(
    bool Success,
    string Message,
    DateTimeOffset OccurredAt,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    /// <summary>
    /// The call-protocol session an action worked on, so the workspace can show its new state.
    /// </summary>
    public CallProtocolSessionSnapshot? Session { get; init; }

    /// <summary>
    /// The one-time sign-in link of a portal single sign-on, which opens the page it was made for.
    /// </summary>
    public string? LaunchUrl { get; init; }

    /// <summary>
    /// Both factories stamp OccurredAt with UTC now at creation; Metadata stays null when none is
    /// given.
    /// </summary>
    public static ConnectorActionResult Ok(string message = "", IReadOnlyDictionary<string, string>? metadata = null) =>
        new(true, message, DateTimeOffset.UtcNow, metadata);

    public static ConnectorActionResult Ok(string message, CallProtocolSessionSnapshot session) =>
        new(true, message, DateTimeOffset.UtcNow) { Session = session };

    public static ConnectorActionResult Fail(string message, IReadOnlyDictionary<string, string>? metadata = null) =>
        new(false, message, DateTimeOffset.UtcNow, metadata);
}
