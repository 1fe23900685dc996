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
            if (packets[i].DataEntries != null)
            {
                bool send = false;
                // One empty entry is enough to mark the message for sending; the rest are not
                // inspected.
                foreach (String str in packets[i].DataEntries)
                {
                    if (str == "")
                    {
                        send = true;
                        break;
                    }
                }
                if (send)
                {
                    Config.ProcessMessage("{\"megaid\":2,\"mission_name\":\"{0}\",\"mission_rating\":{1},\"mission_difficulty\":\"{2}\",\"pip_rating\":{3},\"agent_0\":\"{4}\",\"agent_1\":\"{5}\",\"agent_2\":\"{6}\",\"agent_3\":\"{7}\",\"agent_4\":\"{8}\",\"agent_5\":\"{9}\",\"score_0\":{10},\"score_1\":{11},\"score_2\":{12},\"score_3\":{13},\"score_4\":{14},\"score_5\":{15},\"script\":\"{16}\",\"replaydb\":\"{17}\",\"time\":{18},\"domain\":\"{19}\",\"leaderboardid\":{20},\"robotid\":\"{21}\",\"robotlaunched\":{22},\"robotregengroupid\":{23}}", packets[i].Source, true);
                }
            }
            else
            {
                Config.ProcessMessage("Message named ", packets[i].Source, true);
            }
            // Counted whether or not anything was sent, so processed equals the number dequeued.
            ++processed;
        }
        return (!ShutdownState.ShouldShutdown);
    }

    public override void QueueMessage(LogMessage p)
    {
        // Messages without entries are always queued; with entries, only if one matches the prefix
        // exactly.
        bool enqueue = true;
        if (p.DataEntries != null)
        {
            enqueue = false;
            foreach (String str in p.DataEntries)
            {
                if (str == "Message named ")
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
