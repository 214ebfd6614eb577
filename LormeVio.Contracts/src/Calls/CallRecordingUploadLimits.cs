namespace LormeVio.Contracts.Calls;

/// <summary>
/// Field length limits for call recording uploads and their consent data.
/// </summary>
public static class CallRecordingUploadLimits
{
    /// <summary>
    /// These are C# const values, so each caller gets its own copy at build time and must be
    /// rebuilt after any change here.
    /// </summary>
    public const int ExternalRecordingIdMaxLength = 128;
    public const int ExternalCallIdMaxLength = 128;
    public const int DirectionMaxLength = 50;
    public const int PhoneNumberMaxLength = 64;
    public const int ConsentStatusMaxLength = 32;
    public const int ConsentSummaryMaxLength = 1000;
}
