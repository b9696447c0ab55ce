// Stand-in for the game's ZNetPeer and ISocket (the game's network layer is not available here): peers over a loopback TCP socket.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public interface ISocket
{
    int GetSendQueueSize();
    bool IsConnected();
}

public class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;

    public ZNetPeer(ISocket socket, long uid) { m_socket = socket; m_uid = uid; }

    public bool IsReady() => m_uid != 0 && m_socket != null && m_socket.IsConnected();
}

// One message on the wire: int32 length, then kind, sender, target, method, payload (strings length-prefixed UTF-8).
// Kinds: 'H' hello (payload = the host's world uid), 'S' player state (method = name), 'L' player left, 'R' routed RPC, 'X' closed (local only).
public sealed class NetFrame
{
    public char Kind;
    public long Sender, Target;
    public string Method = "", Payload = "";

    public byte[] Encode()
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms, Encoding.UTF8);
        w.Write(0); w.Write((byte)Kind); w.Write(Sender); w.Write(Target); w.Write(Method ?? ""); w.Write(Payload ?? "");
        w.Flush();
        byte[] bytes = ms.ToArray();
        BinaryPrimitives.WriteInt32LittleEndian(bytes, bytes.Length - 4);
        return bytes;
    }

    public static NetFrame Decode(byte[] body)
    {
        var r = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
        return new NetFrame { Kind = (char)r.ReadByte(), Sender = r.ReadInt64(), Target = r.ReadInt64(), Method = r.ReadString(), Payload = r.ReadString() };
    }
}

// A TCP connection on 127.0.0.1: a sender thread drains the send queue; Read blocks (the caller's reader thread).
public sealed class LoopbackSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly BlockingCollection<byte[]> m_outbox = new BlockingCollection<byte[]>();
    private int m_queued;
    private volatile bool m_open = true;

    public LoopbackSocket(TcpClient client)
    {
        m_client = client; client.NoDelay = true; m_stream = client.GetStream();
        new Thread(SendLoop) { IsBackground = true, Name = "ZNet send" }.Start();
    }

    public int GetSendQueueSize() => Volatile.Read(ref m_queued);
    public bool IsConnected() => m_open;
    public int ReceiveTimeout { set => m_client.ReceiveTimeout = value; }

    public void Send(NetFrame frame)
    {
        byte[] bytes = frame.Encode();
        Interlocked.Add(ref m_queued, bytes.Length);
        try { m_outbox.Add(bytes); } catch (InvalidOperationException) { Interlocked.Add(ref m_queued, -bytes.Length); }
    }

    private void SendLoop()
    {
        try
        {
            foreach (byte[] bytes in m_outbox.GetConsumingEnumerable())
            {
                m_stream.Write(bytes, 0, bytes.Length);
                Interlocked.Add(ref m_queued, -bytes.Length);
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException) { Close(); }
    }

    // The next frame, or null once the connection is closed or broken.
    public NetFrame Read()
    {
        try
        {
            var r = new BinaryReader(m_stream, Encoding.UTF8, true);
            int length = r.ReadInt32();
            byte[] body = r.ReadBytes(length);
            return body.Length == length ? NetFrame.Decode(body) : null;
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException || e is EndOfStreamException) { return null; }
    }

    public void Close()
    {
        m_open = false;
        m_outbox.CompleteAdding();
        m_client.Close();
    }
}
