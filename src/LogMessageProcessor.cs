using System;
using System.Collections.Generic;

public class LogMessageProcessor : NetworkWorker
{
    public static void Instantiate(MessageSystem _msgSys, String identifier, int maximum, String name)
    {
        _msgSys.AddMessageProcessor(identifier, new LogMessageProcessor(_msgSys, identifier, maximum, name));
    }

    private LogMessageProcessor(MessageSystem _msgSys, String identifier, int maximum, String name) : base(_msgSys, identifier, maximum, name)
    {
        
    }

    /// <summary>
    /// Drains at most commandsCount messages before handling any; the return value tells the caller
    /// whether to keep running, false once the shared shutdown flag is set.
    /// </summary>
    protected override bool ProcessMessages(int commandsCount, out int processed)
    {
        processed = 0;
        List<LogMessage> packets = new List<LogMessage>();
        LogMessage p;
        // Checking the count first means no message is dequeued and lost when the budget is
        // already zero.
        while (commandsCount > 0 && MessageQueue.TryDequeue(out p))
        {
            packets.Add(p);
            --commandsCount;
        }

        for (int i = 0; i < packets.Count; i++)
        {
            if (packets[i].Destinations != null)
            {
                bool send = false;
                // One empty entry is enough to mark the message for sending; the rest are not
                // inspected.
                foreach (String str in packets[i].Destinations)
                {
                    if (str == "")
                    {
                        send = true;
                        break;
                    }
                }
                if (send)
                {
                    Config.ProcessMessage("", packets[i].Payload, true);
                }
            }
            else
            {
                Config.ProcessMessage("", packets[i].Payload, true);
            }
            // Counted whether or not anything was sent, so processed equals the number dequeued.
            ++processed;
        }
        return (!ShutdownState.ShouldShutdown);
    }

    public override void QueueMessage(LogMessage p)
    {
        // Messages without entries are always queued; with entries, only if one is the local
        // session "".
        bool enqueue = true;
        if (p.Destinations != null)
        {
            enqueue = false;
            foreach (String str in p.Destinations)
            {
                if (str == "")
                {
                    enqueue = true;
                    break;
                }
            }
        }
        if (enqueue)
        {
            MessageQueue.Enqueue(p);
        }
    }
}
