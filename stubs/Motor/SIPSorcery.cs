// STAND-IN for SIPSorcery's WebRTC data channel (SIPSorcery.Net.RTCDataChannel), which NuGet does not serve here.
// It holds only the member that the Motor calls. With no WebRTC stack behind it there is no peer to send to: it
// behaves as a channel that is already closed.
namespace SIPSorcery.Net;

public class RTCDataChannel
{
    public void send(byte[] datos) => throw new IOException("Se cerró el canal de archivos.");
}
