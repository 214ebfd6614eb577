/*
 * Sends a dial request for one chosen phone option to the bridge as a UTF-8 JSON POST and turns
 * the outcome into a BridgeDialResult for the UI. Dial walks the candidate endpoints built by the
 * configuration in order. Post makes one blocking request per candidate, and Dial skips candidates
 * that answer 404 or 405 and returns the first other answer. When every candidate is skipped or
 * throws, Dial builds the failure result itself and passes the configured firewall offer and
 * command only if at least one request threw. One HttpClient per dialer is reused for all
 * requests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace LormeVio.ActPlugin
{
    internal sealed class BridgeDialer
    {
        private readonly PluginConfiguration _configuration;
        /// <summary>
        /// Created once in the constructor with the configured timeout and shared by every Post
        /// call; a request that runs past the timeout throws and is handled by Dial's catch.
        /// </summary>
        private readonly HttpClient _client;

        public BridgeDialer(PluginConfiguration configuration)
        {
            _configuration = configuration;
            _client = CreateClient(configuration);
        }

        /// <summary>
        /// Returns the first result that is not a 404/405 skip, whether it reports success or
        /// failure. An exception on one endpoint is logged and remembered, and the loop moves on to
        /// the next candidate. Example: candidate A throws and candidate B answers 404, so the loop
        /// ends with lastException set and the caller gets the unreachable message with status 404
        /// and the firewall offer.
        /// </summary>
        public BridgeDialResult Dial(PhoneSelectionOption option)
        {
            Exception lastException = null;
            // Holds the status of the latest endpoint that answered at all, so the final failure
            // can report it; it stays null when every attempt threw.
            HttpStatusCode? lastStatusCode = null;

            foreach (Uri endpoint in _configuration.BuildDialEndpoints())
            {
                try
                {
                    BridgeDialResult result = Post(endpoint, option);
                    lastStatusCode = result.StatusCode;

                    /*
                     * Backward compatibility:
                     * - 404: no compatible endpoint on this path
                     * - 405: endpoint exists, but does not expose requested method
                     *
                     * Try next endpoint candidate for both cases.
                     */
                    if (result.StatusCode == HttpStatusCode.NotFound ||
                        result.StatusCode == HttpStatusCode.MethodNotAllowed)
                    {
                        continue;
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    PluginLogger.Error("Bridge dial request failed for " + endpoint, ex);
                }
            }

            // Any attempt that threw selects this connection-failure result, even if later
            // candidates answered 404/405. It is the only path that can carry the firewall offer
            // and command.
            if (lastException != null)
            {
                string message =
                    "Die LormeVio Bridge unter " + _configuration.GetBridgeDisplayUrl() + " ist nicht erreichbar." + Environment.NewLine +
                    "Bitte prüfen Sie, ob die Bridge läuft und ob die Windows-Firewall Port 6061 lokal freigibt." + Environment.NewLine + Environment.NewLine +
                    "Technischer Hinweis: " + lastException.Message;

                return new BridgeDialResult(
                    false,
                    message,
                    lastStatusCode,
                    _configuration.OfferFirewallRuleOnConnectionFailure,
                    _configuration.BuildFirewallRuleCommand(),
                    _configuration.GetBridgeDisplayUrl());
            }

            // Reached when every candidate answered 404 or 405, or when no candidates were built;
            // no firewall rule is offered here.
            return new BridgeDialResult(
                false,
                "Die LormeVio Bridge unter " + _configuration.GetBridgeDisplayUrl() + " hat keinen passenden Dial-Endpunkt geliefert.",
                lastStatusCode,
                false,
                null,
                _configuration.GetBridgeDisplayUrl());
        }

        /// <summary>
        /// Performs one blocking POST and maps the response. 404/405 becomes a placeholder failure
        /// that Dial skips, and other non-2xx codes become failures carrying the bridge's message
        /// or the HTTP code. A 2xx becomes success unless the parsed body says otherwise.
        /// Exceptions from serialization or from the request itself propagate to Dial.
        /// </summary>
        private BridgeDialResult Post(Uri endpoint, PhoneSelectionOption option)
        {
            using (var requestStream = new MemoryStream())
            {
                var requestSerializer = new DataContractJsonSerializer(typeof(BridgeDialRequest));
                requestSerializer.WriteObject(requestStream, new BridgeDialRequest
                {
                    PhoneNumber = option.PhoneNumber,
                    Source = "act-plugin",
                    DisplayName = option.DisplayName,
                    EntityType = option.EntityType,
                    EntityId = option.EntityId,
                    FieldName = option.FieldName
                });

                var content = new ByteArrayContent(requestStream.ToArray());
                // WriteObject on a stream writes UTF-8, so the declared charset matches the bytes
                // sent.
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = Encoding.UTF8.WebName };

                using (HttpResponseMessage response = _client.PostAsync(endpoint, content).GetAwaiter().GetResult())
                {
                    if (response.StatusCode == HttpStatusCode.NotFound ||
                        response.StatusCode == HttpStatusCode.MethodNotAllowed)
                    {
                        return new BridgeDialResult(
                            false,
                            "not-found",
                            response.StatusCode,
                            false,
                            null,
                            _configuration.GetBridgeDisplayUrl());
                    }

                    BridgeActionResponse actionResponse = null;
                    // A missing or non-JSON body is logged and leaves actionResponse null, so the
                    // status code alone decides below.
                    try
                    {
                        using (var responseStream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                        {
                            var actionSerializer = new DataContractJsonSerializer(typeof(BridgeActionResponse));
                            actionResponse = actionSerializer.ReadObject(responseStream) as BridgeActionResponse;
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginLogger.Error("Bridge response could not be parsed.", ex);
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        // Example: HTTP 500 with a body message of "busy" yields "busy", while
                        // HTTP 500 with no parsable body yields the fallback text naming code 500.
                        string failureMessage = actionResponse != null && !string.IsNullOrWhiteSpace(actionResponse.Message)
                            ? actionResponse.Message
                            : "Bridge antwortete mit HTTP " + (int)response.StatusCode + ".";

                        return new BridgeDialResult(
                            false,
                            failureMessage,
                            response.StatusCode,
                            false,
                            null,
                            _configuration.GetBridgeDisplayUrl());
                    }

                    // A 2xx with no parsable body counts as success. A parsed body without a
                    // success member deserializes Success as false, so a 2xx reply carrying only a
                    // message is reported as a failure.
                    bool success = actionResponse == null || actionResponse.Success;
                    string message = actionResponse != null && !string.IsNullOrWhiteSpace(actionResponse.Message)
                        ? actionResponse.Message
                        : "Rufnummer wurde an die Bridge übergeben.";

                    return new BridgeDialResult(
                        success,
                        message,
                        response.StatusCode,
                        false,
                        null,
                        _configuration.GetBridgeDisplayUrl());
                }
            }
        }

        private static HttpClient CreateClient(PluginConfiguration configuration)
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(configuration.RequestTimeoutSeconds)
            };
        }

        /// <summary>
        /// Request body sent to the bridge. Members marked EmitDefaultValue = false are left out of
        /// the JSON when null, while phoneNumber is always written; Post always sets source to a
        /// fixed value.
        /// </summary>
        [DataContract]
        private sealed class BridgeDialRequest
        {
            [DataMember(Name = "phoneNumber")]
            public string PhoneNumber { get; set; }

            [DataMember(Name = "source", EmitDefaultValue = false)]
            public string Source { get; set; }

            [DataMember(Name = "displayName", EmitDefaultValue = false)]
            public string DisplayName { get; set; }

            [DataMember(Name = "entityType", EmitDefaultValue = false)]
            public string EntityType { get; set; }

            [DataMember(Name = "entityId", EmitDefaultValue = false)]
            public string EntityId { get; set; }

            [DataMember(Name = "fieldName", EmitDefaultValue = false)]
            public string FieldName { get; set; }
        }

        /// <summary>
        /// Optional reply body. Either member may be absent, in which case Success defaults to
        /// false and Message to null.
        /// </summary>
        [DataContract]
        private sealed class BridgeActionResponse
        {
            [DataMember(Name = "success")]
            public bool Success { get; set; }

            [DataMember(Name = "message")]
            public string Message { get; set; }
        }
    }

    /// <summary>
    /// Immutable outcome of a dial attempt handed to the UI, including whether a firewall rule
    /// should be offered and the command to run for it.
    /// </summary>
    internal sealed class BridgeDialResult
    {
        public BridgeDialResult(
            bool success,
            string message,
            HttpStatusCode? statusCode = null,
            bool offerFirewallRule = false,
            string firewallRuleCommand = null,
            string bridgeDisplayUrl = null)
        {
            Success = success;
            Message = message;
            StatusCode = statusCode;
            OfferFirewallRule = offerFirewallRule;
            FirewallRuleCommand = firewallRuleCommand;
            // A null URL falls back to a fixed local address, so messages built from this property
            // always name a bridge location.
            BridgeDisplayUrl = bridgeDisplayUrl ?? "http://127.0.0.1:6061";
        }

        public bool Success { get; }
        public string Message { get; }
        public HttpStatusCode? StatusCode { get; }
        public bool OfferFirewallRule { get; }
        public string FirewallRuleCommand { get; }
        public string BridgeDisplayUrl { get; }
    }
}
