/*
 * Loads the plugin settings from a JSON file next to the assembly and derives the local bridge
 * address and dial endpoints from them. Load reads the file with DataContractJsonSerializer or, if
 * the file is missing or unreadable, starts from the property initializers. ApplyDefaults then
 * fills gaps and sets BridgeBaseUri. A port found in a runtime JSON file under local application
 * data takes precedence over the configured URL, and the result is always plain HTTP on 127.0.0.1.
 * BridgeBaseUri is set only in ApplyDefaults, so the endpoint and display helpers depend on an
 * instance obtained through Load.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace LormeVio.ActPlugin
{
    [DataContract]
    internal sealed class PluginConfiguration
    {
        /// <summary>
        /// Serves as the initial BridgeBaseUrl value and as the fallback when the configured URL is
        /// not an HTTP loopback address.
        /// </summary>
        private static readonly Uri DefaultBridgeBaseUri = new Uri("http://127.0.0.1:6061/");

        public static PluginConfiguration Load()
        {
            var configurationPath = ResolveConfigurationPath();
            var configuration = TryRead(configurationPath) ?? new PluginConfiguration();
            configuration.ConfigurationPath = configurationPath;
            configuration.ApplyDefaults();
            return configuration;
        }

        [IgnoreDataMember]
        public string ConfigurationPath { get; private set; }

        [DataMember(Name = "bridgeBaseUrl")]
        public string BridgeBaseUrl { get; set; } = DefaultBridgeBaseUri.GetLeftPart(UriPartial.Authority);

        [DataMember(Name = "dialPath")]
        public string DialPath { get; set; } = "/api/actions/dial";

        [DataMember(Name = "legacyDialPath")]
        public string LegacyDialPath { get; set; } = "/api/actions/test-dial";

        [DataMember(Name = "requestTimeoutSeconds")]
        public int RequestTimeoutSeconds { get; set; } = 8;

        [DataMember(Name = "offerFirewallRuleOnConnectionFailure")]
        public bool OfferFirewallRuleOnConnectionFailure { get; set; } = true;

        /// <summary>
        /// The serializer runs no constructors or property initializers, so a file without this key
        /// would otherwise leave the flag false; setting it before members are read makes true the
        /// default. The other members have no such hook and are repaired in ApplyDefaults.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            OfferFirewallRuleOnConnectionFailure = true;
        }

        [DataMember(Name = "firewallRuleName")]
        public string FirewallRuleName { get; set; } = "LormeVio Connector Bridge Local 6061";

        [DataMember(Name = "firewallRulePort")]
        public int FirewallRulePort { get; set; } = 6061;

        [IgnoreDataMember]
        public Uri BridgeBaseUri { get; private set; }

        public Uri[] BuildDialEndpoints()
        {
            // The dial path comes first, then the second path; both are resolved against
            // BridgeBaseUri.
            return new[] { BuildEndpoint(DialPath), BuildEndpoint(LegacyDialPath) };
        }

        public string BuildFirewallRuleCommand()
        {
            return "New-NetFirewallRule -DisplayName '" + EscapePowerShellString(FirewallRuleName) + "' -Direction Inbound -Action Allow -Profile Any -Protocol TCP -LocalAddress 127.0.0.1 -LocalPort " + FirewallRulePort;
        }

        public string GetBridgeDisplayUrl()
        {
            return BridgeBaseUri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        }

        private static PluginConfiguration TryRead(string configurationPath)
        {
            // Any read or parse failure is logged and turned into null, so Load falls back to a
            // fresh instance instead of failing.
            try
            {
                if (!File.Exists(configurationPath))
                {
                    return null;
                }

                using (var stream = File.OpenRead(configurationPath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(PluginConfiguration));
                    return serializer.ReadObject(stream) as PluginConfiguration;
                }
            }
            catch (Exception exception)
            {
                PluginLogger.Error("Plugin configuration could not be read from " + configurationPath, exception);
                return null;
            }
        }

        private void ApplyDefaults()
        {
            // Connector-Bridge pinnt ihren Port in
            // LocalAppData/LormeVio Bridge/data/connector-runtime.json.
            // Bevorzuge erst diesen Wert; falls die Datei fehlt, fallen wir auf die
            // alte Plugin-Konfig (BridgeBaseUrl) zurueck.
            var runtimePort = TryReadRuntimePort();

            var fallback = DefaultBridgeBaseUri;
            if (Uri.TryCreate(BridgeBaseUrl, UriKind.Absolute, out var parsed)
                && parsed.IsLoopback
                && string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                fallback = new UriBuilder(parsed) { Host = "127.0.0.1" }.Uri;
            }

            var port = runtimePort ?? (fallback.Port > 0 ? fallback.Port : 6061);
            BridgeBaseUri = new UriBuilder(Uri.UriSchemeHttp, "127.0.0.1", port).Uri;
            BridgeBaseUrl = BridgeBaseUri.GetLeftPart(UriPartial.Authority);

            // Empty or missing values from the file get their defaults back here, and a path
            // without a leading slash gains one; a timeout of 0 or less becomes 8 seconds.
            DialPath = NormalizePath(DialPath, "/api/actions/dial");
            LegacyDialPath = NormalizePath(LegacyDialPath, "/api/actions/test-dial");
            RequestTimeoutSeconds = RequestTimeoutSeconds > 0 ? RequestTimeoutSeconds : 8;
            // The firewall port always follows the resolved bridge port, whatever the file
            // contained, and a blank rule name is rebuilt with that port.
            FirewallRulePort = port;
            FirewallRuleName = string.IsNullOrWhiteSpace(FirewallRuleName)
                ? "LormeVio Connector Bridge Local " + port
                : FirewallRuleName.Trim();
        }

        /// <summary>
        /// Liest den vom Connector-Bridge gepinnten Listen-Port aus
        /// LocalAppData/LormeVio Bridge/data/connector-runtime.json.
        /// </summary>
        private static int? TryReadRuntimePort()
        {
            // Returns null when the folder is unavailable, the file is missing, the port is 0 or
            // less, or reading fails; failures are logged.
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(localAppData))
                {
                    return null;
                }
                var runtimePath = Path.Combine(localAppData, "LormeVio Bridge", "data", "connector-runtime.json");
                if (!File.Exists(runtimePath))
                {
                    return null;
                }
                using (var stream = File.OpenRead(runtimePath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(BridgeRuntimeState));
                    if (serializer.ReadObject(stream) is BridgeRuntimeState state && state.Port > 0)
                    {
                        return state.Port;
                    }
                }
            }
            catch (Exception exception)
            {
                PluginLogger.Error("connector-runtime.json konnte nicht gelesen werden - falle zurück auf Plugin-Konfig.", exception);
            }
            return null;
        }

        /// <summary>
        /// Maps the "port" and "url" keys of the runtime file.
        /// </summary>
        [DataContract]
        private sealed class BridgeRuntimeState
        {
            [DataMember(Name = "port")]
            public int Port { get; set; }

            [DataMember(Name = "url")]
            public string Url { get; set; }
        }

        private Uri BuildEndpoint(string path)
        {
            return new Uri(BridgeBaseUri, path.TrimStart('/'));
        }

        private static string ResolveConfigurationPath()
        {
            // The file sits beside the plugin assembly; AppContext.BaseDirectory is used when no
            // directory can be taken from the assembly location.
            var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Path.Combine(assemblyDirectory ?? AppContext.BaseDirectory, "LormeVio.plugin.json");
        }

        private static string NormalizePath(string value, string fallback)
        {
            var candidate = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            // " api/x " becomes "/api/x", and blank input takes the fallback.
            return candidate.StartsWith("/", StringComparison.Ordinal) ? candidate : "/" + candidate;
        }

        private static string EscapePowerShellString(string value)
        {
            // Inside a single-quoted PowerShell string a quote is written twice, so Bridge's
            // becomes Bridge''s; null becomes empty.
            return (value ?? string.Empty).Replace("'", "''");
        }
    }
}
