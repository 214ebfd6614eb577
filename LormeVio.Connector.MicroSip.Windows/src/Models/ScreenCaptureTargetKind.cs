/*
 * Lists capture target kinds; the attribute makes System.Text.Json read and write them by name,
 * not number.
 */
using System.Text.Json.Serialization;

namespace LormeVio.Connector.MicroSip.Windows.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScreenCaptureTargetKind
{
    FullDesktop = 0,
    Monitor = 1,
    Window = 2,
    Region = 3
}
