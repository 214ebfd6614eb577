using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Message carries the outcome text for both success and failure.
/// </summary>
public sealed record ScreenCaptureUploadResult(bool Success, string Message);
