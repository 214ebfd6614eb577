/*
 * Names a file to transcribe and records consent; unlike the sibling models, its properties have
 * setters and stay changeable after construction.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class MeetingTranscribeRequest
{
    public string FilePath { get; set; } = string.Empty;
    public string Dir { get; set; } = string.Empty;
    public string File { get; set; } = string.Empty;
    public bool ConsentConfirmed { get; set; }
}
