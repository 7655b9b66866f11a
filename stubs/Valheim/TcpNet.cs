// Stand-in for the game (Valheim): the server connection between processes, TCP on this machine. The address and
// port come from the host; the first package a client sends is its handshake (platform id, player name).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class TcpSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<ZPackage> m_inbox = new ConcurrentQueue<ZPackage>();
    private volatile bool m_connected = true;
    private string m_hostName;

    public TcpSocket(TcpClient client, string hostName)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        m_hostName = hostName;
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    // Packages are sent as a 4-byte length and the package's bytes; a reader thread queues what arrives.
    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(m_stream);
            while (m_connected)
            {
                int length = reader.ReadInt32();
                m_inbox.Enqueue(new ZPackage(reader.ReadBytes(length)));
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is EndOfStreamException)
        {
        }
        m_connected = false;
    }

    public string GetHostName() => m_hostName;
    // Still "connected" while received packages wait to be read, so a last message (kicked) gets through.
    public bool IsConnected() => m_connected || !m_inbox.IsEmpty;
    public bool GotNewData() => !m_inbox.IsEmpty;
    public ZPackage Recv() => m_inbox.TryDequeue(out ZPackage pkg) ? pkg : null;

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        try
        {
            lock (m_stream)
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
            m_connected = false;
        }
    }

    public void Close()
    {
        m_connected = false;
        m_client.Close();
    }

    internal void SetHostName(string hostName) => m_hostName = hostName;

    // Client: connects to the server and sends the handshake.
    public static TcpSocket Connect(string host, int port, string platformId, string playerName)
    {
        var client = new TcpClient();
        client.Connect(host, port);
        var socket = new TcpSocket(client, host + ":" + port);
        var hello = new ZPackage();
        hello.Write(platformId);
        hello.Write(playerName);
        socket.Send(hello);
        return socket;
    }
}

// Server: accepts clients on the port the host names; each one joins ZNet once its handshake has arrived.
public class ZNetListener : MonoBehaviour
{
    private TcpListener m_listener;
    private readonly ConcurrentQueue<TcpSocket> m_accepted = new ConcurrentQueue<TcpSocket>();
    private readonly List<TcpSocket> m_waiting = new List<TcpSocket>();

    public void Listen(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true) m_accepted.Enqueue(new TcpSocket(m_listener.AcceptTcpClient(), "?"));
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }) { IsBackground = true }.Start();
    }

    private void Update()
    {
        while (m_accepted.TryDequeue(out TcpSocket socket)) m_waiting.Add(socket);
        foreach (TcpSocket socket in m_waiting.ToArray())
        {
            ZPackage hello = socket.Recv();
            if (hello == null && socket.IsConnected()) continue;
            m_waiting.Remove(socket);
            if (hello == null || ZNet.instance == null) continue;
            socket.SetHostName(hello.ReadString());
            ZNet.instance.AcceptPeer(socket, hello.ReadString());
        }
    }

    private void OnDestroy() => m_listener?.Stop();
}
