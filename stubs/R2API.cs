// Stand-in for R2API's networking module: the compatibility attribute, message registration, and
// Send, which writes a message into a byte frame for delivery; the receiving side turns a frame
// back into the registered message and calls OnReceived.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination
    {
        Clients = 1,
        Server = 2
    }

    public static class NetworkingAPI
    {
        private static readonly Dictionary<string, Func<INetMessage>> messageTypes = new Dictionary<string, Func<INetMessage>>();

        /// <summary>
        /// Hands a written frame on: a client's to the host; the host's to every client, its own
        /// local client included, whose handlers then skip what the host already applied.
        /// </summary>
        public static Action<NetworkDestination, byte[]> deliver = (destination, frame) =>
        {
            if (destination == NetworkDestination.Server) NetworkClient.SendToServer(frame);
            else
            {
                NetworkServer.SendToAll(frame);
                NetworkConnection.received.Enqueue(frame);
            }
        };

        public static void RegisterMessageType<T>() where T : INetMessage, new()
        {
            messageTypes[typeof(T).FullName] = () => new T();
        }

        /// <summary>Reads a frame's message type, creates and deserializes that message, and calls OnReceived.</summary>
        public static void Receive(byte[] frame)
        {
            var reader = new NetworkReader(frame);
            INetMessage message = messageTypes[reader.ReadString()]();
            message.Deserialize(reader);
            message.OnReceived();
        }

        /// <summary>Receives, on the calling thread, every frame the transport has queued.</summary>
        public static void ReceivePending()
        {
            while (NetworkConnection.received.TryDequeue(out byte[] frame)) Receive(frame);
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            var writer = new NetworkWriter();
            writer.Write(message.GetType().FullName);
            message.Serialize(writer);
            NetworkingAPI.deliver(destination, writer.ToArray());
        }
    }
}
