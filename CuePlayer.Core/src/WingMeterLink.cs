using System.Net.Sockets;
namespace CuePlayer.Core;
/// <summary>The TCP leg of Wing's meters: one background connection that sends the meter
/// request, then stays open reading until it closes or fails. Cancel closes it.</summary>
internal sealed class WingMeterLink
{
    public bool Failed => failed;
    private readonly TcpClient tcp = new() { NoDelay = true, SendTimeout = 1000 };
    private readonly object writeLock = new();
    private readonly byte[] id;
    private NetworkStream? stream;
    private volatile bool failed;

    public WingMeterLink(string host, int port, int udpPort, byte[] id)
    {
        this.id = id;
        // The 0xDF 0xD1 sent before the request matches the end marker of a frame.
        byte[] first = [0xDF, 0xD1, .. WingProto.Request(udpPort, id)];
        new Thread(() =>
        {
            try
            {
                // If the connection is not made within 3 seconds, a timeout is thrown, which leads
                // to Cancel.
                if (!tcp.ConnectAsync(host, port).Wait(3000)) throw new TimeoutException();
                var s = tcp.GetStream();
                // The stream is only published under the lock after the request has been written,
                // so Renew can never write ahead of the request.
                lock (writeLock) { s.Write(first); stream = s; }
                var buf = new byte[16384];
                // Cancel sets failed and disposes the socket, which ends this Read with a return
                // or an exception.
                while (!failed && s.Read(buf) > 0) { }   // replies are read and discarded until the link closes
            }
            catch (Exception) { }
            // Whether the loop ends normally or with an error, the link finishes as Failed.
            Cancel();
        }) { IsBackground = true, Name = "wing-meters" }.Start();
    }
    /// <summary>Sends the renewal on the open connection; a failed write cancels the link.</summary>
    public void Renew()
    {
        if (failed) return;
        // Until the connection is open, stream is null and a renewal is silently skipped.
        try { lock (writeLock) stream?.Write(WingProto.Renew(id)); }
        catch (Exception) { Cancel(); }
    }
    public void Cancel()
    {
        failed = true;
        // Dispose can run twice, once from this thread and once from the caller, so any exception
        // it throws is swallowed.
        try { tcp.Dispose(); } catch (Exception) { }
    }
}
