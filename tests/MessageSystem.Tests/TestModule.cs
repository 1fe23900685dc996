/*
 * A MessageModule for tests that queues every handled message in Received and records peer module
 * names in Connected and Disconnected. PollUntil calls ProcessMessages on the given modules every
 * 5 ms until the condition holds. It fails the test if 20 seconds pass first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Xunit;

/// <summary>
/// A module that records what reaches it, and a poll loop that runs it as a user's update loop would.
/// </summary>
public class TestModule : MessageModule
{
    public readonly ConcurrentQueue<InboundMessage> Received = new ConcurrentQueue<InboundMessage>();
    public readonly List<string> Connected = new List<string>();
    public readonly List<string> Disconnected = new List<string>();

    public TestModule(MessageSystem engine, string name, params string[] namespaces) : base(engine, name, new List<string>(namespaces)) {
    }

    public TestModule Handle(string messageName, bool isTopic = false) {
        // Uses Received.Enqueue as the handler, so messages are kept in handling order; returns
        // this so registration can be chained.
        RegisterHandler(messageName, Received.Enqueue, isTopic);
        return this;
    }

    protected override void OnModuleConnect(string peerId, string moduleName) {
        Connected.Add(moduleName);
    }

    protected override void OnModuleDisconnect(string peerId, string moduleName) {
        Disconnected.Add(moduleName);
    }

    public static void PollUntil(Func<bool> done, params MessageModule[] modules) {
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done()) {
            // Checked before each round, so a condition that already holds returns without any
            // polling.
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            foreach (MessageModule module in modules) {
                module.ProcessMessages();
            }
            Thread.Sleep(5);
        }
    }
}
