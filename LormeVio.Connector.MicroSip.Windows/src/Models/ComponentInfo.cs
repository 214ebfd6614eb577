using System.Collections.Generic;

namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// One component row: (Slug, DisplayName, InstalledVersion, BundledVersion, LatestVersion,
/// Status, Meta). The three version columns follow the same installed / bundled / latest layout
/// the core rows use, so one template can paint all of them and an optional dependency appears as
/// one more line. <c>Status</c> uses the same update-status vocabulary the cores report.
/// </summary>
/// <param name="Meta">Optional key/value detail. Null when a component has nothing extra to
/// report.</param>
public sealed record ComponentInfo(
    string Slug,
    string DisplayName,
    string? InstalledVersion,
    string? BundledVersion,
    string? LatestVersion,
    string Status,
    IReadOnlyDictionary<string, string>? Meta);
