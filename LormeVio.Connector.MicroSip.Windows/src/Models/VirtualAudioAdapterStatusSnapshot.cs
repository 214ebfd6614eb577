/*
 * Holds one immutable snapshot of a virtual audio adapter's state. It records the paths to its
 * driver project, package and scripts, and which of them exist. It also holds build and install
 * readiness with their blocker lists, the installed device's identity and health, and whether the
 * control device and endpoints were detected.
 */
using System.Collections.Generic;

namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// Nothing here keeps the ready flags in step with their blocker lists. Record equality compares
/// the lists with their own Equals, so two snapshots whose lists hold equal contents in different
/// instances may not compare equal.
/// </summary>
public sealed record VirtualAudioAdapterStatusSnapshot(
    string ComponentRootPath,
    string DriverProjectPath,
    string PackageDirectoryPath,
    string BuildScriptPath,
    string InstallScriptPath,
    string UninstallScriptPath,
    bool DriverProjectAvailable,
    bool ScaffoldAvailable,
    bool DriverBinaryAvailable,
    bool CatalogFileAvailable,
    bool BuildScriptAvailable,
    bool InstallScriptAvailable,
    bool UninstallScriptAvailable,
    bool WdkDetected,
    bool ProcessElevated,
    bool BuildReady,
    bool InstallReady,
    IReadOnlyList<string> BuildBlockers,
    IReadOnlyList<string> InstallBlockers,
    bool Installed,
    string InstalledDeviceName,
    string InstalledInfName,
    string InstalledDriverVersion,
    string InstalledDeviceId,
    string InstalledSigner,
    bool InstalledHealthy,
    uint? InstalledProblemCode,
    string InstalledProblemMessage,
    bool ControlDeviceReachable,
    bool RenderEndpointDetected,
    bool CaptureEndpointDetected,
    IReadOnlyList<string> RuntimeBlockers,
    string RenderEndpointDeviceName,
    string CaptureEndpointDeviceName);
