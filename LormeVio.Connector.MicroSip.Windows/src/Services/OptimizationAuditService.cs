/*
 * Builds a point-in-time audit snapshot of connector health. GetSnapshotAsync runs five checks in
 * a fixed order, and each check appends findings to one shared list. It then keeps only critical
 * and warning entries, sorts them and counts them by severity. The settings checks read the
 * settings file's raw JSON to see how secrets are stored, and load the parsed settings through the
 * store to inspect the API key and portal URL. The architecture and maintainability checks find
 * the repository by searching upward for the solution file and read source files as plain text.
 * Without a source tree, they report that they could not check, or, for file size, report nothing.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed class OptimizationAuditService(
    IConnectorSettingsStore settingsStore,
    ILogger<OptimizationAuditService> logger) : IOptimizationAuditService
{
    private readonly IConnectorSettingsStore _settingsStore = settingsStore;
    private readonly ILogger<OptimizationAuditService> _logger = logger;

    /// <summary>
    /// The checks run one after another on one list. Only the settings-file check catches its own
    /// exceptions, so a failure while loading settings or reading a source file propagates to the
    /// caller and no snapshot is returned.
    /// </summary>
    public async Task<OptimizationFindingSnapshot> GetSnapshotAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked once up front; after that the token is only passed on to the
        // settings file read and the settings store.
        cancellationToken.ThrowIfCancellationRequested();

        var findings = new List<OptimizationFindingItem>();
        await AddSettingsStorageFindingAsync(findings, cancellationToken);
        await AddRuntimeSecurityFindingsAsync(findings, cancellationToken);
        AddRouterWiringFinding(findings);
        AddDependencyWiringFinding(findings);
        AddLargeFileFinding(findings);

        // Info findings are discarded here, so the "status ok" entries the checks add never reach
        // the snapshot. Only entries whose severity is critical or warning, after trimming and
        // ignoring case, survive.
        var actionable = findings
            .Where(entry => IsActionableSeverity(entry.Severity))
            .ToArray();
        // Sorted critical first, then warning, then by category and title ignoring case. For
        // example, two warnings in "security" and "architecture" come out with "architecture"
        // first.
        var ordered = actionable
            .OrderBy(entry => SeverityRank(entry.Severity))
            .ThenBy(entry => entry.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Counts are taken from the filtered, ordered array, so they describe exactly the entries
        // in Findings.
        return new OptimizationFindingSnapshot(
            DateTimeOffset.UtcNow,
            CriticalCount: ordered.Count(entry => IsSeverity(entry.Severity, "critical")),
            WarningCount: ordered.Count(entry => IsSeverity(entry.Severity, "warning")),
            InfoCount: ordered.Count(entry => IsSeverity(entry.Severity, "info")),
            Findings: ordered);
    }

    /// <summary>
    /// Adds exactly one finding per call: each branch returns after adding, and the catch adds one
    /// if anything in the try throws.
    /// </summary>
    private async Task AddSettingsStorageFindingAsync(
        ICollection<OptimizationFindingItem> findings,
        CancellationToken cancellationToken)
    {
        try
        {
            // A missing file ends the check with a warning and skips all JSON inspection.
            if (!File.Exists(_settingsStore.SettingsFilePath))
            {
                findings.Add(new OptimizationFindingItem(
                    Id: "security.settings-file-missing",
                    Category: "security",
                    Severity: "warning",
                    Title: "Settings-Datei fehlt",
                    Description: "Die lokale Konfigurationsdatei existiert noch nicht.",
                    Recommendation: "Bridge einmal starten und Einstellungen speichern, damit ein verschlüsseltes Schema geschrieben wird.",
                    Evidence: _settingsStore.SettingsFilePath));
                return;
            }

            // The raw file is parsed rather than the store's settings object, since only the
            // on-disk JSON shows whether secrets sit in plaintext or in protected blocks.
            var json = await File.ReadAllTextAsync(_settingsStore.SettingsFilePath, cancellationToken);
            // Valid JSON that is not an object, such as an array or the literal null, lands here
            // as critical. Text that is not JSON at all makes Parse throw and is reported by the
            // catch as a failed audit instead.
            if (JsonNode.Parse(json) is not JsonObject root)
            {
                findings.Add(new OptimizationFindingItem(
                    Id: "security.settings-json-invalid",
                    Category: "security",
                    Severity: "critical",
                    Title: "Settings-Datei ist ungültig",
                    Description: "Die Settings-Datei enthält kein gültiges JSON-Objekt.",
                    Recommendation: "Datei sichern, neu generieren lassen und lokale Secrets erneut setzen.",
                    Evidence: _settingsStore.SettingsFilePath));
                return;
            }

            // Accepts both a wrapped layout with a "settings" object and a flat layout where the
            // settings keys sit at the root.
            var settingsNode = root["settings"] as JsonObject ?? root;
            var protectedSecrets = root["protectedSecrets"] as JsonObject;
            // An empty protectedSecrets object counts as having no protected secrets.
            var hasProtectedSecrets = protectedSecrets is not null && protectedSecrets.Count > 0;
            var hasPlaintextSecrets = HasPlaintextSecrets(settingsNode);

            // Plaintext is checked before protected blocks, so a file that has both is reported
            // only as critical.
            if (hasPlaintextSecrets)
            {
                findings.Add(new OptimizationFindingItem(
                    Id: "security.settings-plaintext-secrets",
                    Category: "security",
                    Severity: "critical",
                    Title: "Secrets im Klartext erkannt",
                    Description: "In der lokalen Settings-Datei sind sensible Werte unverschlüsselt gespeichert.",
                    Recommendation: "Settings neu speichern, damit DPAPI-Verschlüsselung angewendet wird.",
                    Evidence: _settingsStore.SettingsFilePath));
                return;
            }

            if (hasProtectedSecrets)
            {
                findings.Add(new OptimizationFindingItem(
                    Id: "security.settings-encrypted-secrets",
                    Category: "security",
                    Severity: "info",
                    Title: "Secrets verschlüsselt gespeichert",
                    Description: "Lokale Zugangsdaten und API-Keys werden als geschützte Secret-Blöcke abgelegt.",
                    Recommendation: "Status ist korrekt. Keine direkte Aktion notwendig.",
                    Evidence: _settingsStore.SettingsFilePath));
                return;
            }

            // Reached when there is neither plaintext nor a non-empty protectedSecrets object.
            findings.Add(new OptimizationFindingItem(
                Id: "security.settings-no-local-secrets",
                Category: "security",
                Severity: "info",
                Title: "Keine lokalen Secrets hinterlegt",
                Description: "Es sind aktuell keine verschlüsselten lokalen Secrets vorhanden.",
                Recommendation: "Nur relevant, wenn lokale API-Keys oder Passwörter genutzt werden.",
                Evidence: _settingsStore.SettingsFilePath));
        }
        catch (Exception exception)
        {
            // Any failure ends up here, including a non-string value under a checked key or
            // cancellation during the read. It becomes a warning whose evidence is the exception
            // message, so the snapshot still completes.
            _logger.LogWarning(exception, "Optimization audit could not inspect connector settings file.");
            findings.Add(new OptimizationFindingItem(
                Id: "security.settings-audit-failed",
                Category: "security",
                Severity: "warning",
                Title: "Settings-Audit fehlgeschlagen",
                Description: "Der Secret-Storage-Check konnte nicht abgeschlossen werden.",
                Recommendation: "Logs prüfen und Dateiberechtigungen/JSON-Struktur verifizieren.",
                Evidence: exception.Message));
        }
    }

    /// <summary>
    /// Works on the settings object returned by the store, not the raw file, and has no exception
    /// handling of its own.
    /// </summary>
    private async Task AddRuntimeSecurityFindingsAsync(
        ICollection<OptimizationFindingItem> findings,
        CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);

        // Exactly one of the two API-key findings is added per call. The match ignores case, so
        // "Change-Me" also counts as the default.
        if (string.Equals(settings.ApiKey, "change-me", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new OptimizationFindingItem(
                Id: "security.default-api-key",
                Category: "security",
                Severity: "warning",
                Title: "Standard API-Key aktiv",
                Description: "Der Connector nutzt noch den Default-Wert `change-me`.",
                Recommendation: "Einen projektspezifischen API-Key setzen oder Header-Authentifizierung deaktivieren.",
                Evidence: "apiKey=change-me"));
        }
        else
        {
            findings.Add(new OptimizationFindingItem(
                Id: "security.api-key-configured",
                Category: "security",
                Severity: "info",
                Title: "API-Key konfiguriert",
                Description: "Der lokale Connector-API-Key weicht vom Default ab.",
                Recommendation: "Status ist korrekt. Rotationsprozess für Keys definieren.",
                Evidence: "apiKey != change-me"));
        }

        if (!settings.PortalBaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new OptimizationFindingItem(
                Id: "security.portal-url-http",
                Category: "security",
                Severity: "warning",
                Title: "Portal-URL ohne HTTPS",
                Description: "Die Portal-Basis-URL ist nicht mit HTTPS abgesichert.",
                Recommendation: "Portal-URL auf HTTPS umstellen.",
                Evidence: settings.PortalBaseUrl));
        }
    }

    /// <summary>
    /// Adds one finding: info when no router source is found, otherwise info or warning depending
    /// on the router source text.
    /// </summary>
    private static void AddRouterWiringFinding(ICollection<OptimizationFindingItem> findings)
    {
        var repositoryRoot = TryResolveRepositoryRoot();
        var routerPath = repositoryRoot is null
            ? null
            : Path.Combine(
                repositoryRoot,
                "src",
                "LormeVio.Connector.MicroSip.Windows",
                "Routing",
                "ConnectorRouter.cs");

        // Covers both a missing repository root and a root whose tree lacks the router file. The
        // evidence is then the expected path or a placeholder.
        if (routerPath is null || !File.Exists(routerPath))
        {
            findings.Add(new OptimizationFindingItem(
                Id: "architecture.router-missing",
                Category: "architecture",
                Severity: "info",
                Title: "Zentraler Router nicht prüfbar",
                Description: "Der Audit läuft ohne Quellcode-Zugriff (z. B. Publish-Deployment).",
                Recommendation: "Für Code-Audits die Entwicklungsumgebung mit Repository-Pfad verwenden.",
                Evidence: routerPath ?? "(unbekannt)"));
            return;
        }

        var routerSource = File.ReadAllText(routerPath);
        // This is a plain ordinal substring test, so the four call texts only have to appear
        // somewhere in the file, even inside a comment. All four are required for the info result.
        var hasCentralRouter = routerSource.Contains("MapConnectorQueryRoutes()", StringComparison.Ordinal)
                               && routerSource.Contains("MapConnectorMutationRoutes()", StringComparison.Ordinal)
                               && routerSource.Contains("MapConnectorActionRoutes()", StringComparison.Ordinal)
                               && routerSource.Contains("MapConnectorHookRoutes()", StringComparison.Ordinal);

        findings.Add(new OptimizationFindingItem(
            Id: "architecture.router-centralized",
            Category: "architecture",
            Severity: hasCentralRouter ? "info" : "warning",
            Title: hasCentralRouter ? "Zentrale Router-Verdrahtung aktiv" : "Router-Verdrahtung unvollständig",
            Description: hasCentralRouter
                ? "Query/Mutation/Action/Hook-Routen werden zentral im Connector-Router gebündelt."
                : "Mindestens eine Route-Map fehlt im zentralen Router.",
            Recommendation: hasCentralRouter
                ? "Neue API-Endpunkte weiterhin nur über den zentralen Router anbinden."
                : "Fehlende `MapConnector*Routes()` Aufrufe in `ConnectorRouter.cs` ergänzen.",
            Evidence: routerPath));
    }

    /// <summary>
    /// Mirrors the router check against the service registration source, with the same info
    /// fallback when no source tree is found.
    /// </summary>
    private static void AddDependencyWiringFinding(ICollection<OptimizationFindingItem> findings)
    {
        var repositoryRoot = TryResolveRepositoryRoot();
        var registrationPath = repositoryRoot is null
            ? null
            : Path.Combine(
                repositoryRoot,
                "src",
                "LormeVio.Connector.MicroSip.Windows",
                "Startup",
                "ConnectorServiceRegistrationExtensions.cs");

        if (registrationPath is null || !File.Exists(registrationPath))
        {
            findings.Add(new OptimizationFindingItem(
                Id: "architecture.di-missing",
                Category: "architecture",
                Severity: "info",
                Title: "DI-Registrierung nicht prüfbar",
                Description: "Der Audit läuft ohne Quellcode-Zugriff (z. B. Publish-Deployment).",
                Recommendation: "Für Code-Audits die Entwicklungsumgebung mit Repository-Pfad verwenden.",
                Evidence: registrationPath ?? "(unbekannt)"));
            return;
        }

        var registrationSource = File.ReadAllText(registrationPath);
        // All three names must appear as exact, case-sensitive substrings; if any one is missing,
        // the finding becomes a warning.
        var hasCentralRegistration = registrationSource.Contains("AddConnectorServices", StringComparison.Ordinal)
                                     && registrationSource.Contains("IConnectorSettingsStore", StringComparison.Ordinal)
                                     && registrationSource.Contains("IConnectorAdministrationService", StringComparison.Ordinal);

        findings.Add(new OptimizationFindingItem(
            Id: "architecture.di-centralized",
            Category: "architecture",
            Severity: hasCentralRegistration ? "info" : "warning",
            Title: hasCentralRegistration ? "Zentrale DI-Verdrahtung aktiv" : "DI-Verdrahtung prüfen",
            Description: hasCentralRegistration
                ? "Services werden zentral über `AddConnectorServices(...)` registriert."
                : "Die zentrale DI-Verdrahtung wirkt unvollständig.",
            Recommendation: hasCentralRegistration
                ? "Neue Services weiterhin nur zentral in `AddConnectorServices(...)` registrieren."
                : "Registrierungen vereinheitlichen und doppelte/verteilte Registrierungen auflösen.",
            Evidence: registrationPath));
    }

    /// <summary>
    /// Unlike the router and DI checks, this adds no finding at all when no repository root is
    /// found.
    /// </summary>
    private static void AddLargeFileFinding(ICollection<OptimizationFindingItem> findings)
    {
        var repositoryRoot = TryResolveRepositoryRoot();
        if (repositoryRoot is null)
        {
            return;
        }

        var candidates = new[]
        {
            Path.Combine(repositoryRoot, "src", "LormeVio.Connector.MicroSip.Windows", "wwwroot", "app.js"),
            Path.Combine(repositoryRoot, "src", "LormeVio.Connector.MicroSip.Windows", "Services", "ConnectorAdministrationService.cs"),
            Path.Combine(repositoryRoot, "src", "LormeVio.Connector.MicroSip.Windows", "Services", "CallRecordingForwarder.cs"),
            Path.Combine(repositoryRoot, "src", "LormeVio.Connector.MicroSip.Windows", "Services", "ActFrameworkDirectoryClient.cs")
        };

        // Missing candidates are skipped silently. Each existing file is read in full to count its
        // lines, and files of 1200 lines or more are kept, largest first.
        var largeFiles = candidates
            .Where(File.Exists)
            .Select(filePath => new
            {
                FilePath = filePath,
                LineCount = File.ReadLines(filePath).Count()
            })
            .Where(entry => entry.LineCount >= 1200)
            .OrderByDescending(entry => entry.LineCount)
            .ToArray();

        // Both outcomes share the same Id, so this check yields one entry either way.
        if (largeFiles.Length == 0)
        {
            findings.Add(new OptimizationFindingItem(
                Id: "maintainability.large-files",
                Category: "maintainability",
                Severity: "info",
                Title: "Keine großen Monolithen in den Kernkandidaten",
                Description: "Die beobachteten Kern-Dateien liegen unter dem Schwellenwert von 1200 Zeilen.",
                Recommendation: "Status beibehalten und bei neuen Features auf Modulgrenzen achten.",
                Evidence: "(keine)"));
            return;
        }

        // For example, files of 1500 and 1250 lines give "app.js (1500 Zeilen) |
        // CallRecordingForwarder.cs (1250 Zeilen)".
        var evidence = string.Join(" | ", largeFiles.Select(entry => $"{Path.GetFileName(entry.FilePath)} ({entry.LineCount} Zeilen)"));
        findings.Add(new OptimizationFindingItem(
            Id: "maintainability.large-files",
            Category: "maintainability",
            Severity: "warning",
            Title: "Große Codeblöcke erkannt",
            Description: "Mindestens eine Kern-Datei ist deutlich größer als 1200 Zeilen.",
            Recommendation: "Dateien in thematische Module aufsplitten (Routen, Rendering, Domain-Services).",
            Evidence: evidence));
    }

    /// <summary>
    /// True when any of six top-level secret keys, or the sipPassword of any object in the
    /// microSipProfiles array, holds non-whitespace text.
    /// </summary>
    private static bool HasPlaintextSecrets(JsonObject settingsNode)
    {
        if (HasText(settingsNode["apiKey"])
            || HasText(settingsNode["sipPassword"])
            || HasText(settingsNode["actSdkPassword"])
            || HasText(settingsNode["actWebApiPassword"])
            || HasText(settingsNode["transcriptionUploadApiKey"])
            || HasText(settingsNode["mistralApiKey"]))
        {
            return true;
        }

        // A missing key or a non-array value means there are no profiles to check.
        if (settingsNode["microSipProfiles"] is not JsonArray profiles)
        {
            return false;
        }

        // Array entries that are not objects are ignored.
        return profiles
            .OfType<JsonObject>()
            .Any(profileNode => HasText(profileNode["sipPassword"]));
    }

    /// <summary>
    /// A missing key or JSON null gives null and counts as empty. A value that is not a JSON string
    /// makes GetValue throw, which the settings-file check turns into a failed-audit finding.
    /// </summary>
    private static bool HasText(JsonNode? node)
    {
        var value = node?.GetValue<string>();
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Walks up from the working directory, then from the app base directory, to the first folder
    /// containing "LormeVio.sln". It returns null when neither chain has one, as in a published
    /// deployment without sources.
    /// </summary>
    private static string? TryResolveRepositoryRoot()
    {
        var startingPoints = new[]
        {
            Directory.GetCurrentDirectory(),
            AppContext.BaseDirectory
        };

        // The working directory is tried first, so a solution found above it wins over one above
        // the app base directory.
        foreach (var startingPoint in startingPoints.Where(entry => !string.IsNullOrWhiteSpace(entry)))
        {
            // Climbs until Parent is null at the filesystem root.
            for (var current = new DirectoryInfo(startingPoint); current is not null; current = current.Parent)
            {
                var solutionPath = Path.Combine(current.FullName, "LormeVio.sln");
                if (File.Exists(solutionPath))
                {
                    return current.FullName;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Critical ranks 0, warning 1 and anything else 2. Matching trims and ignores case, so "
    /// Critical" also ranks 0.
    /// </summary>
    private static int SeverityRank(string severity)
    {
        if (IsSeverity(severity, "critical"))
        {
            return 0;
        }

        return IsSeverity(severity, "warning") ? 1 : 2;
    }

    private static bool IsActionableSeverity(string severity)
        => IsSeverity(severity, "critical") || IsSeverity(severity, "warning");

    /// <summary>
    /// A null value never matches, because the null-conditional Trim yields null.
    /// </summary>
    private static bool IsSeverity(string? value, string expected)
        => string.Equals(value?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
}
