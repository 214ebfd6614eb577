/*
 * Immutable description of one uploaded client info file and how to download it; any field may be
 * null.
 */
using System;

namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record LormeVioClientInfoSnapshot(
    string? TenantId,
    string? ClientId,
    string? Source,
    string? DownloadUrl,
    string? DownloadPath,
    string? Filename,
    long? SizeBytes,
    DateTimeOffset? UploadedAt,
    string? ContentType
);
