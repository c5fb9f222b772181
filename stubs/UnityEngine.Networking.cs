// Stand-in for UNet: whether this machine is the server, the writer and reader that messages
// serialize with, and a small transport that carries byte frames over TCP on loopback.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public NetworkWriter()
        {
            writer = new BinaryWriter(stream, Encoding.UTF8);
        }

        public void Write(int value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(string value) => writer.Write(value);

        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;

        public NetworkReader(byte[] buffer)
        {
            reader = new BinaryReader(new MemoryStream(buffer), Encoding.UTF8);
        }

        public int ReadInt32() => reader.ReadInt32();
        public float ReadSingle() => reader.ReadSingle();
        public bool ReadBoolean() => reader.ReadBoolean();
        public string ReadString() => reader.ReadString();
    }

    public static class NetworkServer
    {
        public static bool active;
        private static readonly List<NetworkConnection> connections = new List<NetworkConnection>();

        public static int connectionCount
        {
            get { lock (connections) return connections.Count; }
        }

        /// <summary>Makes this machine the server and accepts clients on the loopback port.</summary>
        public static void Listen(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            active = true;
            new Thread(() =>
            {
                while (true)
                {
                    var connection = new NetworkConnection(listener.AcceptTcpClient(), c => { lock (connections) connections.Remove(c); });
                    lock (connections) connections.Add(connection);
                }
            }) { IsBackground = true }.Start();
        }

        public static void SendToAll(byte[] frame)
        {
            lock (connections) connections.ForEach(c => c.Send(frame));
        }
    }

    public static class NetworkClient
    {
        private static NetworkConnection server;

        public static void Connect(string address, int port)
        {
            server = new NetworkConnection(new TcpClient(address, port), c => Console.WriteLine("Disconnected from the host."));
        }

        public static void SendToServer(byte[] frame) => server?.Send(frame);
    }

    /// <summary>One TCP peer. Frames go out length-prefixed; a background thread queues the ones that come in.</summary>
    public sealed class NetworkConnection
    {
        /// <summary>Frames received from every peer, for the frame loop to hand on.</summary>
        public static readonly ConcurrentQueue<byte[]> received = new ConcurrentQueue<byte[]>();
        private readonly BinaryWriter writer;

        internal NetworkConnection(TcpClient client, Action<NetworkConnection> closed)
        {
            writer = new BinaryWriter(client.GetStream());
            var reader = new BinaryReader(client.GetStream());
            new Thread(() =>
            {
                try
                {
                    while (true) received.Enqueue(reader.ReadBytes(reader.ReadInt32()));
                }
                catch (IOException)
                {
                    closed(this);
                }
            }) { IsBackground = true }.Start();
        }

        internal void Send(byte[] frame)
        {
            try
            {
                writer.Write(frame.Length);
                writer.Write(frame);
                writer.Flush();
            }
            catch (IOException)
            {
                // The reader thread notices the closed peer and drops it.
            }
        }
    }
}
