/*
 * Queues log messages from the message system and hands each one to Config.ProcessMessage in
 * capped batches. QueueMessage admits a message only when its Destinations is null or holds an
 * empty entry. ProcessMessages is called by the NetworkWorker base with a per-call cap; it drains
 * the queue, repeats the same destination check, then forwards each payload.
 */
using System;
using System.Collections.Generic;

public class LogMessageProcessor : NetworkWorker
{
    /// <summary>
    /// The constructor is private, so registering under identifier through this method is the only
    /// way to create one.
    /// </summary>
    public static void Instantiate(MessageSystem messageSystem, String identifier, int messagePerSecondCap, String logScopeName)
    {
        messageSystem.AddMessageProcessor(identifier, new LogMessageProcessor(messageSystem, identifier, messagePerSecondCap, logScopeName));
    }

    private LogMessageProcessor(MessageSystem messageSystem, String identifier, int messagePerSecondCap, String logScopeName) : base(messageSystem, identifier, messagePerSecondCap, logScopeName)
    {
        
    }

    /// <summary>
    /// Drains at most messageCap messages before handling any; the return value tells the caller
    /// whether to keep running, false once the shared shutdown flag is set.
    /// </summary>
    protected override bool ProcessMessages(int messageCap, out int processed)
    {
        processed = 0;
        List<LogMessage> messages = new List<LogMessage>();
        LogMessage message;
        // The batch is taken before any message is handled, so messages queued during handling
        // wait for the next call; with a cap of 3 and 5 queued, 3 are taken and 2 stay.
        while (messageCap > 0 && MessageQueue.TryDequeue(out message))
        {
            messages.Add(message);
            --messageCap;
        }

        for (int i = 0; i < messages.Count; i++)
        {
            if (messages[i].Destinations != null)
            {
                bool send = false;
                foreach (String destination in messages[i].Destinations)
                {
                    if (destination == "")
                    {
                        send = true;
                        break;
                    }
                }
                if (send)
                {
                    Config.ProcessMessage("", messages[i].Payload, true);
                }
            }
            else
            {
                Config.ProcessMessage("", messages[i].Payload, true);
            }
            // Every drained message is counted, whether or not it was forwarded.
            ++processed;
        }
        return (!ShutdownState.ShouldShutdown);
    }

    public override void QueueMessage(LogMessage message)
    {
        // Messages without entries are always queued; with entries, only if one is the local
        // session "".
        bool enqueue = true;
        if (message.Destinations != null)
        {
            enqueue = false;
            foreach (String destination in message.Destinations)
            {
                if (destination == "")
                {
                    enqueue = true;
                    break;
                }
            }
        }
        if (enqueue)
        {
            MessageQueue.Enqueue(message);
        }
    }
}
