/*
 * Checks the connector's rules for contact sources and phone numbers: how source names and aliases
 * are normalised, how numbers are formatted and split into country, area code and region, and
 * where the ACT! framework assembly is found. Each test builds its object directly, with a
 * SettingsStub for settings and null loggers, so no app is started.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Services.NumberResearch;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LormeVio.Tests;

public sealed class ContactAndNumberRulesTests
{
    /// <summary>
    /// Names are trimmed and matched without regard to case or separators. Unknown names and null
    /// fall back to auto, and auto becomes portal only when a tenant is given.
    /// </summary>
    [Theory]
    [InlineData(" ActSDK ", null, "act-sdk")]
    [InlineData("act_web", "T1", "act-webapi")]
    [InlineData("Google", null, "google")]
    [InlineData("nirgendwo", null, "auto")]
    [InlineData(null, null, "auto")]
    [InlineData("auto", "T1", "portal")]
    public void Directory_source_selection_is_normalised(string? source, string? tenant, string expected)
        => Assert.Equal(expected, ContactDirectorySourceModes.NormalizeSelection(source, tenant));

    /// <summary>
    /// +49 30 1234567 loses +49 and gains a leading 0, giving 0301234567. A foreign 0043 prefix
    /// becomes +43 instead.
    /// </summary>
    [Theory]
    [InlineData("+49 30 1234567", "0301234567")]
    [InlineData("0043 1 234567", "+431234567")]
    public void National_format_drops_only_the_own_country_code(string input, string expected)
        => Assert.Equal(expected, new PhoneNumberFormatter(new SettingsStub(new ConnectorSettings()))
            .FormatWithProfile(input, PhoneNumberFormatter.ProfileGermanNationalWith0, "+49"));

    [Fact]
    public async Task Profile_resolver_reads_the_same_source_aliases()
    {
        var resolver = new ContactSourceProfileResolver(new SettingsStub(
            new ConnectorSettings { ActiveContactSourceProfiles = "actframework, act_web, ACT-SDK" }));

        // The three aliases map to two profiles, because actframework and ACT-SDK both mean the
        // SDK source.
        var profiles = await resolver.GetEffectiveProfilesAsync(CancellationToken.None);

        Assert.Equal(["act-sdk-default", "act-webapi-default"], profiles.Select(p => p.Id));
    }

    [Fact]
    public void Framework_assembly_is_found_from_a_folder_or_the_install_folders()
    {
        var root = Directory.CreateTempSubdirectory("lormevio-act-").FullName;
        try
        {
            // The nested folders copy the layout of an install folder, so the search under
            // root/x86 below has to go several levels deep.
            var installDir = Directory.CreateDirectory(Path.Combine(root, "x86", "ACT", "Act for Windows")).FullName;
            var assembly = Path.Combine(installDir, ActFrameworkAssemblyLocator.AssemblyFileName);
            // An empty file is enough, since the locator only checks that the file exists.
            File.WriteAllText(assembly, string.Empty);

            Assert.True(ActFrameworkAssemblyLocator.TryResolveAssemblyPath(installDir, out var fromFolder, out _));
            Assert.Equal(assembly, fromFolder);
            // The first candidate folder does not exist, so the assembly has to be found by
            // searching under the second.
            Assert.Equal(assembly, ActFrameworkAssemblyLocator.FindDetectedAssemblyPath(Path.Combine(root, "none"), Path.Combine(root, "x86")));
            // A path to a missing file fails, and the error message names that file.
            Assert.False(ActFrameworkAssemblyLocator.TryResolveAssemblyPath(Path.Combine(root, "fehlt.dll"), out _, out var error));
            Assert.Contains("fehlt.dll", error);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Theory]
    [InlineData("+49 30 1234567", "DE", "30", "Berlin", false)]
    [InlineData("+49 (0)30 1234567", "DE", "30", "Berlin", false)]
    [InlineData("0681 123456", "DE", "681", "Saarbrücken", false)]
    [InlineData("+49 170 1234567", "DE", "170", "Mobilfunk Deutschland", true)]
    [InlineData("+43 1 5123456", "AT", "1", "Wien", false)]
    [InlineData("+41 44 123 45 67", "CH", "44", "Zürich", false)]
    [InlineData("+41 71 222 33 44", "CH", "71", "St. Gallen / Thurgau / Appenzell", false)]
    public void Area_code_and_region_come_from_the_country_tables(string raw, string country, string areaCode, string region, bool mobile)
    {
        var decomposer = new PhoneNumberDecomposer(
            new SmartPhoneNormalizer(NullLogger<SmartPhoneNormalizer>.Instance),
            new SettingsStub(new ConnectorSettings()));

        // DE is the default country, used for numbers without a country prefix such as 0681
        // 123456. The (0) after +49 has to be dropped before the area code is read.
        var parts = decomposer.Decompose(raw, "DE");

        Assert.Equal((country, areaCode, region, mobile), (parts.CountryIso, parts.AreaCode, parts.RegionName, parts.IsMobile));
        // The normalised number starts with the country's dial prefix followed directly by the
        // area code.
        Assert.StartsWith(parts.CountryDialPrefix + areaCode, parts.Normalized);
    }
}
