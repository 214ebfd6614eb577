namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Locates the machine seed file.
/// </summary>
public interface IMachineSeedLocator
{
    /// <summary>
    /// The seed file, or <c>null</c> when no seed exists.
    /// </summary>
    string? FilePath { get; }
}
