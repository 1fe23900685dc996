/*
 * Runs a MessageClient against an in-process EchoServer over loopback. Each test gets a new system
 * with one module, "Client", that handles Echo.Ping, connects through Connect, and then waits on
 * that module's events by polling it. The client announces the local modules to the server and
 * learns the server's module, and Echo.Ping messages sent to the server come back into the
 * handler. Dispose shuts the system down before stopping the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using CoreUtil;
using Xunit;

/// <summary>
/// Each test runs the stand-in server in-process on a free loopback port.
/// </summary>
public class RemoteClientTests : IDisposable
{
    private readonly MessageSystem system = new MessageSystem();
    private readonly TestModule module;
    /// <summary>
    /// Not readonly because the reconnect test replaces it, and Dispose must then stop the newer
    /// server.
    /// </summary>
    private EchoServer server = new EchoServer(0);

    public RemoteClientTests()
    {
        module = new TestModule(system, "Client", "Echo").Handle("Echo.Ping");
        system.RegisterModule(module);
    }

    public void Dispose()
    {
        system.Shutdown();
        server.Stop();
    }

    private MessageClient Connect(bool autoReconnect = false)
    {
        // Only EchoServer.Namespace is declared remote, which is what keeps Other.Ping from being
        // sent in the namespace test.
        MessageClient client = MessageClient.InstantiateClient(system, "remote", "127.0.0.1", server.Port, autoReconnect, 0, new[] { EchoServer.Namespace });
        // Returns only after Client has been told of the server's module, so every test starts
        // connected.
        TestModule.PollUntil(() => module.Connected.Contains(EchoServer.ModuleName), module);
        return client;
    }

    private string Label(InboundMessage message)
    {
        return system.DeserializeData<ItemRecord>(message.Payload.Data).Label;
    }

    [Fact]
    public void ConnectingAnnouncesEveryModuleAndLearnsTheServersModule()
    {
        system.RegisterModule(new TestModule(system, "Second", "Chat", "Game"));
        MessageClient client = Connect();

        Assert.Equal(MessageClient.ConnectionState.CONNECTED, client.CurrentState);
        // Sorted so the check does not depend on announcement order; each announcement lists one
        // module's name and its namespaces.
        Assert.Equal(new[] { "Client: Echo", "Second: Chat,Game" }, server.Announcements.Select(a => a.Identifier + ": " + string.Join(",", a.Items)).OrderBy(s => s));
    }

    [Fact]
    public void OnlyMessagesOfRemoteNamespacesAreSentAndTheEchoReachesTheHandler()
    {
        MessageClient client = Connect();
        system.SerializeAndSendMessage("Other.Ping", new ItemRecord { Label = "not sent" });
        system.SerializeAndSendMessage("Echo.Ping", new ItemRecord { Label = "ping" });
        TestModule.PollUntil(() => module.Received.Count == 1, module);

        Assert.Equal("ping", Label(module.Received.Single()));
        // The client's incoming stats list the names that came back; Other.Ping missing there
        // confirms it was never sent.
        string[] incoming = client.ActivePump.GetStatsEntry().Items.Select(i => i.Label).ToArray();
        Assert.Contains("Echo.Ping", incoming);
        Assert.DoesNotContain("Other.Ping", incoming);
    }

    [Fact]
    public void FrameWithoutTerminatorIsDroppedAndLoggedOnce()
    {
        string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".security.log");
        // Registers a "security" trace module writing to that file, so the line about the dropped
        // frame can be read back.
        ShardEngineDebug.AddTraceModule("security", new TraceModule("security").AddDebugLogFileListener(log, SourceLevels.All));
        Connect();

        // Nine raw bytes with no terminator; the client is expected to drop them and still deliver
        // the next well-formed message.
        byte[] bad = Encoding.ASCII.GetBytes("Echo.Ping");
        server.Send(bad);
        system.SerializeAndSendMessage("Echo.Ping", new ItemRecord { Label = "after" });
        TestModule.PollUntil(() => module.Received.Count == 1, module);

        Assert.Equal("after", Label(module.Received.Single()));
        string line = Assert.Single(File.ReadAllLines(log), l => l.Contains("badpacket"));
        // The line gives the dropped bytes as lowercase hex and their count, 9.
        Assert.Contains("PacketData Of " + Convert.ToHexString(bad).ToLowerInvariant() + " received.. size 9", line);
    }

    [Fact]
    public void DisconnectModuleDropsTheServerAndEndsTheClient()
    {
        MessageClient client = Connect();
        // The state is expected to read DISCONNECTED immediately, while the client's shutdown
        // completing is polled for.
        system.DisconnectModule("", null);

        Assert.Equal(MessageClient.ConnectionState.DISCONNECTED, client.CurrentState);
        TestModule.PollUntil(() => client.ShutdownState.ShutdownComplete);
    }

    [Fact]
    public void ServerGoingAwayDisconnectsItsModulesAndEndsAClientWithoutReconnect()
    {
        MessageClient client = Connect();
        // Without auto-reconnect, losing the server must both report its module as disconnected
        // and finish the client's shutdown.
        server.Stop();

        TestModule.PollUntil(() => module.Disconnected.Contains(EchoServer.ModuleName) && client.ShutdownState.ShutdownComplete, module);
    }

    [Fact]
    public void ClientWithAutoReconnectComesBackWithTheServer()
    {
        MessageClient client = Connect(autoReconnect: true);
        int port = server.Port;
        server.Stop();
        TestModule.PollUntil(() => module.Disconnected.Contains(EchoServer.ModuleName), module);

        // Cleared so the wait below sees a fresh announcement instead of the one from the first
        // connection.
        module.Connected.Clear();
        // Reuses the old port, since the reconnecting client keeps dialling that port.
        server = new EchoServer(port);
        TestModule.PollUntil(() => module.Connected.Contains(EchoServer.ModuleName), module);
        Assert.Equal(MessageClient.ConnectionState.CONNECTED, client.CurrentState);
    }
}
