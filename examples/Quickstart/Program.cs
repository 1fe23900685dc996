// Sends one message through the local message system and prints what the handler received.
// Given a host and port (of the EchoServer stand-in), it also connects, sends one Echo message and
// prints the echo that comes back.
using System;
using System.Collections.Generic;
using System.Threading;

public class Program
{
    private class ExampleModule : MessageModule
    {
        public readonly List<string> RemoteModules = new List<string>();

        public ExampleModule(MessageSystem system) : base(system, "Example", new List<string> { "Example", "Echo" })
        {
        }

        protected override void OnModuleConnect(string peerId, string moduleName)
        {
            Console.WriteLine("Module connected: " + moduleName);
            RemoteModules.Add(moduleName);
        }
    }

    public static void Main(string[] args)
    {
        MessageSystem system = new MessageSystem();
        LogMessageProcessor.Instantiate(system, "local", 0, "example");
        ExampleModule module = new ExampleModule(system);
        int received = 0;
        Action<InboundMessage> print = message =>
        {
            ItemRecord item = system.DeserializeData<ItemRecord>(message.Payload.Data);
            Console.WriteLine(message.Payload.Name + " received: " + item.Label + " x" + item.Quantity);
            received++;
        };
        module.RegisterHandler("Example.Hello", print);
        module.RegisterHandler("Echo.Ping", print);
        system.RegisterModule(module);

        system.SerializeAndSendMessage("Example.Hello", new ItemRecord { Label = "apple", Quantity = 3 });
        PollUntil(module, () => received == 1);
        // Stops local delivery, so the Echo message below only comes back from the server.
        system.ShutdownMessageProcessor("local");

        if (args.Length == 2)
        {
            MessageClient.InstantiateClient(system, "remote", args[0], int.Parse(args[1]), false, 0, new[] { "Echo" });
            PollUntil(module, () => module.RemoteModules.Contains("EchoServer"));
            system.SerializeAndSendMessage("Echo.Ping", new ItemRecord { Label = "ping", Quantity = 1 });
            PollUntil(module, () => received == 2);
        }
        system.Shutdown();
    }

    private static void PollUntil(MessageModule module, Func<bool> done)
    {
        for (int i = 0; i < 1000 && !done(); i++)
        {
            module.ProcessMessages();
            Thread.Sleep(10);
        }
        if (!done())
        {
            Console.WriteLine("Timed out.");
        }
    }
}
