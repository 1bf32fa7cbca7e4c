using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Dratafen.Remote;

namespace Dratafen.App.Host;

// The video and controller side of the Play page host.
public sealed partial class PsHost
{
    private void RequestPageKeyframe()
    {
        RemoteStream? s;
        lock (_gate) s = _stream;
        // Asks for an IDR only while a stream exists. Otherwise the request is dropped.
        s?.RequestIdr();
    }

    private void PadChanged(ControllerState st)
    {
        RemoteStream? s;
        lock (_gate) s = _stream;
        // Passed by ref to match SetController's signature. It only touches this local copy.
        s?.SetController(ref st);
    }
}
