/*
 * Drives LicenseStateService.RefreshAsync against a portal answered by a DispatchProxy, with the
 * state and permissions files in a temporary folder for each test. Each test sets
 * PortalAnswers.Self and then builds a new service through CreateService, so state carries between
 * calls only through license-state.json on disk. SettingsStub supplies fixed settings and is also
 * used by the other test classes.
 */
using System.Reflection;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Services.License;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LormeVio.Tests;

/// <summary>
/// The licence state as LicenseStateService evaluates it from the settings, the permissions
/// service (connector/self) and the portal's tenant lookup, with the portal answered in-test.
/// </summary>
public sealed class LicenseEvaluationTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lormevio-licence-").FullName;
    /// <summary>
    /// The proxy object implements IPortalEventPublisher and is a PortalAnswers, so every interface
    /// call lands in Invoke.
    /// </summary>
    private readonly IPortalEventPublisher _publisher = DispatchProxy.Create<IPortalEventPublisher, PortalAnswers>();

    /// <summary>
    /// Casts the same proxy back so tests can set Self.
    /// </summary>
    private PortalAnswers _portal => (PortalAnswers)_publisher;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Theory]
    [InlineData("change-me", "active", 30, LicenseStatus.KeyMissing, false)]
    [InlineData("key-1", "key-rejected", 0, LicenseStatus.KeyInvalid, false)]
    [InlineData("key-1", "none", 0, LicenseStatus.NoSubscription, false)]
    [InlineData("key-1", "trial", -1, LicenseStatus.Expired, true)]
    [InlineData("key-1", "unreachable", 0, LicenseStatus.PortalUnavailable, false)]
    public async Task Refresh_blocks_with_the_reason(string apiKey, string portalState, int trialDays, LicenseStatus expected, bool canExtendTrial)
    {
        // A null Self makes the portal unreachable; the rejected case fails with keyValid false.
        _portal.Self = portalState switch
        {
            "unreachable" => null,
            "key-rejected" => ConnectorSelfFetchResult.Fail("401", keyValid: false),
            _ => SelfAnswer(portalState, trialDays),
        };

        var state = await CreateService(apiKey).RefreshAsync(forceRefresh: true, CancellationToken.None);

        Assert.Equal(expected, state.Status);
        Assert.True(state.IsBlocked);
        // Only the expired trial offers an extension; the placeholder key counts as missing even
        // though the portal answers active.
        Assert.Equal(canExtendTrial, state.CanOfferTrialExtension);
    }

    [Fact]
    public async Task Online_trial_keeps_the_licence_through_the_offline_grace()
    {
        _portal.Self = SelfAnswer("trial", 20);
        var online = await CreateService("key-1").RefreshAsync(forceRefresh: true, CancellationToken.None);

        _portal.Self = null;
        // A new service with the portal unreachable still sees the earlier check, because the
        // first service persisted it to the state file.
        var offline = await CreateService("key-1").RefreshAsync(forceRefresh: true, CancellationToken.None);

        Assert.Equal((LicenseStatus.Trial, false, false), (online.Status, online.IsBlocked, online.Offline));
        Assert.Equal((LicenseStatus.Trial, false, true), (offline.Status, offline.IsBlocked, offline.Offline));
        // The grace end is the last positive check plus LicenseStateEvaluator.OfflineGrace.
        Assert.Equal(online.LastPositiveCheckAt + LicenseStateEvaluator.OfflineGrace, offline.OfflineGraceUntil);
    }

    [Theory]
    [InlineData(6, LicenseStatus.Active, false)]
    [InlineData(8, LicenseStatus.OfflineGraceExpired, true)]
    public async Task Offline_grace_lasts_seven_days_from_the_last_positive_check(int daysAgo, LicenseStatus expected, bool blocked)
    {
        // Writes the state file directly, in camelCase, with the last positive check the given
        // number of days back.
        File.WriteAllText(Path.Combine(_folder, "license-state.json"), JsonSerializer.Serialize(
            new { tenantIdentifier = "T1", lastPositiveCheckAt = DateTimeOffset.UtcNow.AddDays(-daysAgo), lastSubscriptionState = "active" }));
        _portal.Self = null;

        var state = await CreateService("key-1").RefreshAsync(forceRefresh: true, CancellationToken.None);

        // Six and eight days lie on either side of the grace: inside it the licence stays active,
        // outside it is blocked.
        Assert.Equal((expected, blocked), (state.Status, state.IsBlocked));
    }

    /// <summary>
    /// TrialEndsAt is sent as an ISO 8601 round-trip string, and only for a trial.
    /// </summary>
    private static ConnectorSelfFetchResult SelfAnswer(string subscriptionState, int trialDays) =>
        ConnectorSelfFetchResult.Ok("ok", new ConnectorSelfResponse
        {
            SubscriptionState = subscriptionState,
            TrialEndsAt = subscriptionState == "trial" ? DateTimeOffset.UtcNow.AddDays(trialDays).ToString("O") : null,
        });

    /// <summary>
    /// Builds new permission and licence services over the same files on each call.
    /// </summary>
    private LicenseStateService CreateService(string apiKey)
    {
        var permissions = new ConnectorPermissionsService(
            _publisher, NullLogger<ConnectorPermissionsService>.Instance, Path.Combine(_folder, "permissions.json"));
        return new LicenseStateService(
            new SettingsStub(new ConnectorSettings { ApiKey = apiKey, TenantIdentifier = "T1" }),
            permissions,
            _publisher,
            NullLogger<LicenseStateService>.Instance,
            Path.Combine(_folder, "license-state.json"));
    }

    /// <summary>
    /// Answers connector/self with Self (a null Self means the portal cannot be reached) and
    /// refuses the tenant lookup; any other portal call is not expected here.
    /// </summary>
    public class PortalAnswers : DispatchProxy
    {
        public ConnectorSelfFetchResult? Self { get; set; }

        /// <summary>
        /// Arm order matters: a set Self answers the self fetch; a null Self makes both portal
        /// calls throw HttpRequestException; otherwise the tenant lookup fails; any other method
        /// throws InvalidOperationException with its name.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod?.Name switch
        {
            nameof(IPortalEventPublisher.FetchConnectorSelfAsync) when Self is not null => Task.FromResult(Self),
            nameof(IPortalEventPublisher.FetchConnectorSelfAsync) or nameof(IPortalEventPublisher.FetchTenantSubscriptionLookupAsync)
                when Self is null => throw new HttpRequestException("Portal nicht erreichbar."),
            nameof(IPortalEventPublisher.FetchTenantSubscriptionLookupAsync) =>
                Task.FromResult(PortalTenantSubscriptionLookupResult.Fail("Kein Abo gefunden.")),
            _ => throw new InvalidOperationException(targetMethod?.Name),
        };
    }
}

/// <summary>
/// Keeps settings in memory only: SaveAsync replaces the captured parameter and returns it, so the
/// next GetAsync sees the saved value; the file path is empty and autostart is a no-op.
/// </summary>
internal sealed class SettingsStub(ConnectorSettings settings) : IConnectorSettingsStore
{
    public string SettingsFilePath => string.Empty;

    public Task<ConnectorSettings> GetAsync(CancellationToken cancellationToken) => Task.FromResult(settings);

    public Task<ConnectorSettings> SaveAsync(ConnectorSettings value, CancellationToken cancellationToken) =>
        Task.FromResult(settings = value);

    public void ApplyAutoStartPreference(bool runOnStartup)
    {
    }
}
