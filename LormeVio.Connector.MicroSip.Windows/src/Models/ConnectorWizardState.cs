/*
 * Tracks progress through the setup wizard: step keys as constants, their fixed order, the current
 * step, completed steps with an optional completion time, and skipped steps mapped to a string.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record ConnectorWizardState
{
    public const string StepLanguage = "language";

    public const string StepPortal = "portal";

    public const string StepSip = "sip";

    public const string StepMicroSip = "microsip";

    public const string StepContactSystem = "contactSystem";

    public const string StepImport = "import";

    public static readonly IReadOnlyList<string> OrderedSteps =
    [
        StepLanguage,
        StepPortal,
        StepSip,
        StepMicroSip,
        StepContactSystem,
        StepImport
    ];

    public DateTimeOffset? CompletedAt { get; init; }

    public IReadOnlyCollection<string> CompletedSteps { get; init; } = [];

    /// <summary>
    /// Starts at the language step, which is also the first entry in OrderedSteps.
    /// </summary>
    public string CurrentStep { get; init; } = StepLanguage;

    public IReadOnlyDictionary<string, string> SkippedSteps { get; init; } =
        new Dictionary<string, string>();
}
