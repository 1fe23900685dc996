// Stand-in for the remote message server, which is not part of this project and can't be had.
// It listens on 127.0.0.1 at the port it is given, answers a client's module-connect with its own
// module "EchoServer" (namespace "Echo"), and sends every other message back to the connection it
// came from, framed and encoded as LidgrenMessageClient expects.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using Lidgren.Network;

public class EchoServer
{
    public const string ModuleName = "EchoServer";
    public const string Namespace = "Echo";

    /// <summary>
    /// Every module-connect received, in order.
    /// </summary>
    public readonly ConcurrentQueue<ModuleConnectMessage> Announcements = new ConcurrentQueue<ModuleConnectMessage>();

    private readonly NetServer server;
    private readonly MessageSystem messageSystem = new MessageSystem();
    private readonly byte[] key = Encryptor.exclusiveOR(Encoding.ASCII.GetBytes(Encryptor.key + Decryptor.key), Encoding.ASCII.GetBytes(Decryptor.key + Encryptor.key));
    private volatile bool running = true;

    public static void Main(string[] args)
    {
        EchoServer echoServer = new EchoServer(int.Parse(args[0]));
        Console.WriteLine("EchoServer listening on 127.0.0.1:" + echoServer.Port);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Port 0 takes a free one; Port tells which.
    /// </summary>
    public EchoServer(int port)
    {
        // The application identifier must be the one LidgrenMessageClient connects with.
        server = new NetServer(new NetPeerConfiguration("ShardsEngine") { LocalAddress = IPAddress.Loopback, Port = port });
        server.Start();
        new Thread(Run) { IsBackground = true }.Start();
    }

    public int Port => server.Port;

    public void Stop()
    {
        running = false;
        server.Shutdown("EchoServer stopped");
        // The port is free again once the server has stopped.
        while (server.Status != NetPeerStatus.NotRunning)
        {
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Encodes a frame as the client decodes it and sends it to one connection, or to all when none is given.
    /// </summary>
    public void Send(byte[] frame, NetConnection connection = null)
    {
        byte[] data = (byte[])frame.Clone();
        Encryptor.SimpleEncrypt(data, key);
        Encryptor.SimpleSalt(data);
        foreach (NetConnection target in connection == null ? server.Connections : new List<NetConnection> { connection })
        {
            NetOutgoingMessage message = server.CreateMessage();
            message.Write(data);
            server.SendMessage(message, target, NetDeliveryMethod.ReliableOrdered, 0);
        }
    }

    private void Run()
    {
        while (running)
        {
            server.MessageReceivedEvent.WaitOne(10);
            NetIncomingMessage message;
            while ((message = server.ReadMessage()) != null)
            {
                if (message.MessageType == NetIncomingMessageType.Data)
                {
                    OnData(message.SenderConnection, message.ReadBytes(message.LengthBytes));
                }
                server.Recycle(message);
            }
        }
    }

    /// <summary>
    /// A frame is the message type in ASCII, one zero byte, then the payload.
    /// </summary>
    private void OnData(NetConnection connection, byte[] frame)
    {
        Decryptor.SimpleDesalt(frame);
        Decryptor.SimpleDecrypt(frame, key);
        int end = Array.IndexOf(frame, (byte)0);
        if (end < 0)
        {
            return;
        }
        if (Encoding.ASCII.GetString(frame, 0, end) != ModuleConnectMessage.MessageTypeName)
        {
            Send(frame, connection);
            return;
        }

        ModuleConnectMessage announcement = messageSystem.DeserializeData<ModuleConnectMessage>(new ArraySegment<byte>(frame, end + 1, frame.Length - end - 1));
        Announcements.Enqueue(announcement);
        Console.WriteLine("Module " + announcement.Identifier + " connected with namespaces " + string.Join(", ", announcement.Items ?? new List<string>()));
        // The client sends one module-connect per local module; this server's one module is announced once per connection.
        if (connection.Tag == null)
        {
            connection.Tag = ModuleName;
            ArraySegment<byte> body = messageSystem.SerializeMessage(new ModuleConnectMessage { Identifier = ModuleName, Items = new List<string> { Namespace } });
            byte[] reply = new byte[end + 1 + body.Count];
            Buffer.BlockCopy(frame, 0, reply, 0, end + 1);
            Buffer.BlockCopy(body.Array, body.Offset, reply, end + 1, body.Count);
            messageSystem.ReleaseByteBufferToPool(body.Array);
            Send(reply, connection);
        }
    }
}
