/*
 * Tests the in-process message path of MessageSystem. Each fact builds a fresh system, usually
 * starts a LogMessageProcessor named "local", registers TestModule instances and then calls
 * TestModule.PollUntil until the expected messages have arrived. Handlers fire only when a
 * module's ProcessMessages runs, so each wait names the modules to poll. Facts that start no
 * processor call ProcessMessages or ProcessMessage directly. Most facts end with Shutdown so the
 * processors they started are stopped. RecordingWorker replaces the message loop of a
 * NetworkWorker so the tests can see the time budget each pass is given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class LocalMessagingTests
{
    /// <summary>
    /// Records the budget each pass is given; handles Backlog messages on its first pass only.
    /// </summary>
    private class RecordingWorker : NetworkWorker
    {
        /// <summary>
        /// Budgets handed to ProcessMessages, in call order; it is locked on both sides because the
        /// test reads it while passes may still be adding to it.
        /// </summary>
        public readonly List<int> Slices = new List<int>();
        public int Backlog;
        public bool ShutdownRan;

        public RecordingWorker(MessageSystem system, int tickRate) : base(system, "recording", tickRate, null)
        {
        }

        protected override bool ProcessMessages(int sliceTime, out int messagesProcessed)
        {
            lock (Slices)
            {
                Slices.Add(sliceTime);
            }
            // Reports as processed the lesser of budget and backlog. With a first budget of
            // int.MaxValue and Backlog 10, the pass reports 10 and leaves 0, so later passes
            // report 0.
            messagesProcessed = Math.Min(sliceTime, Backlog);
            Backlog -= messagesProcessed;
            // The return value tracks ShutdownState.ShouldShutdown: it stays true until a shutdown
            // has been requested.
            return !ShutdownState.ShouldShutdown;
        }

        public override void OnShutdown()
        {
            // Lets the shutdown test check that Shutdown reached this worker's hook.
            ShutdownRan = true;
        }
    }

    /// <summary>
    /// Decodes the ItemRecord the tests send as payload and returns its Label, so assertions
    /// compare text instead of bytes.
    /// </summary>
    private static string Label(MessageSystem system, InboundMessage message)
    {
        return system.DeserializeData<ItemRecord>(message.Payload.Data).Label;
    }

    [Fact]
    public void SentAndBroadcastMessagesReachOnlyTheModuleWhoseNamespaceMatches()
    {
        var system = new MessageSystem();
        LogMessageProcessor.Instantiate(system, "local", 0, "local");
        // Both modules register a handler for Game.Score, but only game's namespace covers it, so
        // chat is expected to receive nothing despite its handler.
        var game = new TestModule(system, "Game", "Game").Handle("Game.Score");
        var chat = new TestModule(system, "Chat", "Chat").Handle("Game.Score");
        system.RegisterModule(game);
        system.RegisterModule(chat);

        // Addressed to the peer "elsewhere", which no processor here is named. The test expects it
        // never to reach game, so game ends with only the other two labels, in send order.
        system.SerializeAndSendMessage("elsewhere", "Game.Score", new ItemRecord { Label = "other session" });
        system.SerializeAndSendMessage("", "Game.Score", new ItemRecord { Label = "sent" });
        system.SerializeAndBroadcastMessage("Game.Score", new ItemRecord { Label = "broadcast" });
        // Polls chat as well, so anything wrongly routed to it would have been delivered before
        // Assert.Empty runs.
        TestModule.PollUntil(() => game.Received.Count == 2, game, chat);

        Assert.Equal(new[] { "sent", "broadcast" }, game.Received.Select(m => Label(system, m)));
        // Locally delivered messages are expected to carry an empty Source.
        Assert.All(game.Received, m => Assert.Equal("", m.Source));
        Assert.Empty(chat.Received);
        system.Shutdown();
    }

    [Fact]
    public void ReplyToTheSourceReachesTheSendersModule()
    {
        var system = new MessageSystem();
        LogMessageProcessor.Instantiate(system, "local", 0, "local");
        var asker = new TestModule(system, "Asker", "Reply").Handle("Reply.Pong");
        // A plain MessageModule, whose handler runs only when it is polled, which is why the wait
        // below polls answerer as well as asker.
        var answerer = new MessageModule(system, "Answerer", new List<string> { "Ask" });
        // Replies to m.Source, which is empty for local traffic, so the reply takes the same
        // empty-destination route as the plain send in the first test.
        answerer.RegisterHandler("Ask.Ping", m => system.SerializeAndSendMessage(m.Source, "Reply.Pong", new ItemRecord { Label = "re: " + Label(system, m) }));
        system.RegisterModule(asker);
        system.RegisterModule(answerer);

        system.SerializeAndBroadcastMessage("Ask.Ping", new ItemRecord { Label = "ping" });
        TestModule.PollUntil(() => asker.Received.Count == 1, asker, answerer);

        Assert.Equal("re: ping", Label(system, asker.Received.Single()));
        system.Shutdown();
    }

    [Fact]
    public void ModulesLearnOfEachOthersRegistrationAndRemoval()
    {
        var system = new MessageSystem();
        // No processor is started here; news of registration is expected to wait in each module
        // until its direct ProcessMessages call.
        var first = new TestModule(system, "First");
        var second = new TestModule(system, "Second");
        system.RegisterModule(first);
        system.RegisterModule(second);
        first.ProcessMessages();
        second.ProcessMessages();
        // Each module hears of the other one but never of itself.
        Assert.Equal(new[] { "Second" }, first.Connected);
        Assert.Equal(new[] { "First" }, second.Connected);

        // After the removal only first is polled, and it must list Second as disconnected.
        system.UnregisterModule(second);
        first.ProcessMessages();
        Assert.Equal(new[] { "Second" }, first.Disconnected);
    }

    [Fact]
    public void OnlyOneModuleMayOwnATopic()
    {
        var system = new MessageSystem();
        system.RegisterModule(new TestModule(system, "Owner", "Quest").Handle("Quest.Done", isTopic: true));
        var done = new MessagePayload { Name = "Quest.Done", Data = system.SerializeMessage(new ItemRecord()) };
        var other = new MessagePayload { Name = "Quest.Other", Data = done.Data };

        // ProcessMessage is called directly with an empty source and no processor. It returns true
        // for a name that has a handler. It returns false for Quest.Other, which matches the
        // namespace but has no handler.
        Assert.True(system.ProcessMessage("", done));
        Assert.False(system.ProcessMessage("", other));

        // A second topic owner for the same name makes dispatch throw instead of picking one of
        // them.
        system.RegisterModule(new TestModule(system, "Rival", "Quest").Handle("Quest.Done", isTopic: true));
        Assert.Throws<MultipleResponseHandlersException>(() => system.ProcessMessage("", done));
    }

    [Fact]
    public void TracingSystemWritesTrafficAndShutdownToItsMessageLog()
    {
        // A fresh folder per run, so the log read below holds only this run's traffic.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The log file read below is named from the last argument plus ".Message.log".
        var system = new MessageSystem(SourceLevels.Information, dir, "traced");
        LogMessageProcessor.Instantiate(system, "local", 0, "local");
        var module = new TestModule(system, "Logged", "Log").Handle("Log.Entry");
        system.RegisterModule(module);

        system.SerializeAndSendMessage("Log.Entry", new ItemRecord { Label = "entry" });
        TestModule.PollUntil(() => module.Received.Count == 1, module);
        // Shutdown comes before the file is read, so the "[Shutdown]" entry is expected to be
        // written by then.
        system.Shutdown();

        string log = File.ReadAllText(Path.Combine(dir, "traced.Message.log"));
        Assert.Contains("[Outgoing] Log.Entry, Size: ", log);
        Assert.Contains("[Incoming] Log.Entry, Size: ", log);
        Assert.Contains("[Shutdown] ", log);
    }

    [Fact]
    public void StatsAverageSizesOverMessagesAndCountsOverFrames()
    {
        // Only the worker's StatsRecorder is used; sizes are fed to it directly, with no traffic.
        StatsRecorder pump = new NetworkWorker(new MessageSystem(), "stats", 0, null).ActivePump;
        pump.AddIncomingMessage("Chat.Say", 100);
        pump.AddIncomingMessage("Chat.Say", 300);
        // Frame one gets sizes 100 and 300 and frame two gets 200, so the expected Weight is their
        // mean, (100+300+200)/3 = 200, and Quantity is the largest, 300.
        pump.EndFrame();
        pump.AddIncomingMessage("Chat.Say", 200);
        pump.EndFrame();
        pump.AddOutgoiningMessage("Chat.Say", 50);

        ItemBatch entry = pump.GetStatsEntry();
        ItemRecord incoming = Assert.Single(entry.Items);
        Assert.Equal(("Chat.Say", 200f, 1f, 300), (incoming.Label, incoming.Weight, incoming.Cost, incoming.Quantity));
        ItemRecord outgoing = Assert.Single(entry.Extras);
        // The single outgoing message of 50 gives both Weight and Quantity 50.
        Assert.Equal((50f, 0.5f, 50), (outgoing.Weight, outgoing.Cost, outgoing.Quantity));
    }

    [Fact]
    public void ShutdownEndsEveryWorkerAndTheSystemCanStartAgain()
    {
        var system = new MessageSystem();
        var worker = new RecordingWorker(system, 0);
        // Added before the local processor starts, so the one Shutdown call below must end both of
        // them.
        system.AddMessageProcessor("recording", worker);
        LogMessageProcessor.Instantiate(system, "local", 0, "local");
        system.Shutdown();
        // Both the OnShutdown hook and a completed ShutdownState are expected by the time Shutdown
        // returns.
        Assert.True(worker.ShutdownRan);
        Assert.True(worker.ShutdownState.ShutdownComplete);

        // Starting the processor again on the same system and delivering a message through it
        // shows that the system still works after a full shutdown.
        LogMessageProcessor.Instantiate(system, "local", 0, "local");
        var module = new TestModule(system, "Again", "Again").Handle("Again.Hello");
        system.RegisterModule(module);
        system.SerializeAndSendMessage("Again.Hello", new ItemRecord { Label = "back" });
        TestModule.PollUntil(() => module.Received.Count == 1, module);

        var single = new RecordingWorker(system, 0);
        system.AddMessageProcessor("single", single);
        // Ends only the named processor: it is removed from the system while "local" stays
        // registered.
        system.ShutdownMessageProcessor("single");
        Assert.True(single.ShutdownState.ShutdownComplete);
        Assert.False(system.HasMessageProcessor("single"));
        Assert.True(system.HasMessageProcessor("local"));
        system.Shutdown();
    }

    [Fact]
    public void NamespacesMatchByCaseInsensitivePrefixAndEmptyMatchesAll()
    {
        // The prefix match ignores case, so "game" matches Game.Score. An empty namespace matches
        // any name, while an empty list matches nothing.
        Assert.True(MessageSystem.MatchesNamespace("Game.Score", new[] { "Chat", "game" }));
        Assert.True(MessageSystem.MatchesNamespace("Anything", new[] { "" }));
        Assert.False(MessageSystem.MatchesNamespace("Chat.Say", new[] { "Game" }));
        Assert.False(MessageSystem.MatchesNamespace("Chat.Say", new string[0]));

        // The comparer is one-sided as used here. A full name is found in a list that holds its
        // namespace, but a namespace is not found among full names. The HashSet lookup succeeding
        // means Echo and Echo.Ping must also give equal hash codes.
        var comparer = new NamespaceComparer();
        Assert.Contains("Echo.Ping", new List<string> { "Echo" }, comparer);
        Assert.DoesNotContain("Echo", new List<string> { "Echo.Ping" }, comparer);
        Assert.True(new HashSet<string>(new[] { "Echo" }, comparer).Contains("Echo.Ping"));
    }

    [Fact]
    public void TickRateCapsMessagesPerFrameAfterTheFirst()
    {
        var system = new MessageSystem();
        // Tick rate 10 with a backlog of 10, which the uncapped first pass spends entirely.
        var worker = new RecordingWorker(system, 10) { Backlog = 10 };
        system.AddMessageProcessor("capped", worker);
        // A 10-per-second cap spent at once leaves no budget, which returns at one message per 100 ms.
        TestModule.PollUntil(() => { lock (worker.Slices) { return worker.Slices.Skip(1).Contains(10); } });
        // Shuts down before Slices is read below without the lock, so that no pass is still adding
        // entries.
        system.Shutdown();

        // Skips the first pass, which must have had int.MaxValue. The next pass is expected to get
        // 0, and no later pass more than the cap of 10.
        List<int> capped = worker.Slices.Skip(1).ToList();
        Assert.Equal(int.MaxValue, worker.Slices[0]);
        Assert.Equal(0, capped[0]);
        Assert.All(capped, s => Assert.InRange(s, 0, 10));
    }

    [Fact]
    public void BuffersComeFromTheSmallestSizeClassThatHoldsThem()
    {
        var system = new MessageSystem();
        // Exactly SmallBufferSize stays in the small class, and one byte more moves up a class.
        // Beyond XLargeBufferSize the buffer has exactly the requested length.
        Assert.Equal(MessageSystem.SmallBufferSize, system.GetByteBufferForSize(MessageSystem.SmallBufferSize).Length);
        Assert.Equal(MessageSystem.MediumBufferSize, system.GetByteBufferForSize(MessageSystem.SmallBufferSize + 1).Length);
        Assert.Equal(MessageSystem.LargeBufferSize, system.GetByteBufferForSize(MessageSystem.MediumBufferSize + 1).Length);
        Assert.Equal(MessageSystem.XLargeBufferSize, system.GetByteBufferForSize(MessageSystem.LargeBufferSize + 1).Length);
        Assert.Equal(MessageSystem.XLargeBufferSize + 1, system.GetByteBufferForSize(MessageSystem.XLargeBufferSize + 1).Length);

        byte[] small = system.GetByteBufferForSize(10);
        // A released small buffer is handed out again for the next small request. A 100-byte array
        // that did not come from the pool is refused.
        Assert.True(system.ReleaseByteBufferToPool(small));
        Assert.Same(small, system.GetByteBufferForSize(10));
        Assert.False(system.ReleaseByteBufferToPool(new byte[100]));

        // A 1500-character label is expected to serialize into a medium buffer and come back
        // unchanged through DeserializeData.
        string label = new string('x', 1500);
        ArraySegment<byte> data = system.SerializeMessage(new ItemRecord { Label = label });
        Assert.Equal(MessageSystem.MediumBufferSize, data.Array.Length);
        Assert.Equal(label, system.DeserializeData<ItemRecord>(data).Label);
    }
}
