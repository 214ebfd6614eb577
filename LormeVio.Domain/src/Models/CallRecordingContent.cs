/*
 * Pairs a recording's metadata with its content stream; asynchronous disposal of the pair disposes
 * only the stream.
 */
using System.IO;
using System.Threading.Tasks;

namespace LormeVio.Domain.Models;

public sealed class CallRecordingContent : IAsyncDisposable
{
    public CallRecordingContent(CallRecordingAsset recording, Stream content)
    {
        Recording = recording;
        Content = content;
    }

    public CallRecordingAsset Recording { get; }
    public Stream Content { get; }

    public ValueTask DisposeAsync()
    {
        return Content.DisposeAsync();
    }
}
