namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// Standard-Prompts zur Mistral-Nachbearbeitung (Transkript glätten + Zusammenfassung).
/// </summary>
public static class MistralPromptTemplates
{
    /// <summary>
    /// Default-Prompt für die Zusammenfassung.
    /// Erzeugt eine knappe stichpunktartige Liste auf Deutsch.
    /// </summary>
    public const string DefaultSummaryPrompt =
        "Fasse das folgende Gespräch stichpunktartig auf Deutsch zusammen. Liefere 4 bis 8 knappe Bulletpoints, jede Zeile beginnt mit '- ' (Bindestrich + Leerzeichen). Keine Einleitung, kein Schlusssatz, keine Meta-Kommentare. Erfinde nichts, nur Fakten aus dem Transkript.";

    /// <summary>
    /// Default-Prompt für die Transkript-Glättung: Erkennungsfehler korrigieren,
    /// keine Inhalte erfinden.
    /// </summary>
    public const string DefaultSmoothingPrompt =
        "Du korrigierst ein Gespraechstranskript auf Deutsch. Glaette den Text, korrigiere offensichtliche Erkennungsfehler, aendere aber keine Fakten und erfinde nichts.";
}
