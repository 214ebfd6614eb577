/*
 * Carries the outcome of a client info fetch: a success flag, a message, the snapshot on success
 * and optional string metadata. Ok takes a snapshot and sets Success true.
 */
using System.Collections.Generic;

namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record LormeVioClientInfoFetchResult(
    bool Success,
    string Message,
    LormeVioClientInfoSnapshot? Data,
    IReadOnlyDictionary<string, string>? Metadata = null
)
{
    public static LormeVioClientInfoFetchResult Ok(
        string message,
        LormeVioClientInfoSnapshot data,
        IReadOnlyDictionary<string, string>? metadata = null)
        => new(true, message, data, metadata);

    /// <summary>
    /// Fail always sets Data to null, so callers should check Success before using Data.
    /// </summary>
    public static LormeVioClientInfoFetchResult Fail(
        string message,
        IReadOnlyDictionary<string, string>? metadata = null)
        => new(false, message, null, metadata);
}
