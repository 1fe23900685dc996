using System;
using System.Diagnostics;
using CoreUtil;

/// <summary>
/// This is a base class from which all message processors should derive.
/// 
/// Derived classes override:
/// protected virtual bool ProcessMessages(int messageCap, out int messagesProcessed);
/// 
/// This method should consume queued messages in a time-sliced manner, staying within the messageCap parameter.
/// messagesProcessed should contain an aggregate of how many messages were processed during this call.
/// Returning true asks for another call; returning false ends the processing loop, after which OnShutdown() runs
/// and ShutdownState.ShutdownComplete becomes true.
/// </summary>
public class NetworkWorker
{
    protected ThreadSafeQueue<LogMessage> MessageQueue = new ThreadSafeQueue<LogMessage>();

    // Debug scope to use when dumping logs.
    protected string LogScope;
    protected string WorkerName;
    protected MessageSystem Config;
    protected int TickRate;
    protected StatsRecorder Pump;
    private float m_frameTimeMs;
    private float m_messageBacklog;
    private Stopwatch m_frameTimer;

    // Thread
    public ThreadShutdownState ShutdownState = new ThreadShutdownState();
    public NetworkWorker(MessageSystem config, string workerName, int tickRate, 
                            string logScope)
    {
        WorkerName = workerName;
        Config = config;
        TickRate = tickRate;
        if (TickRate > 0)
            m_frameTimeMs = 1f / TickRate * 1000f;
        LogScope = logScope;
        Pump = new StatsRecorder();
    }

    public StatsRecorder ActivePump
    {
        get { return Pump; }
    }

    /// <summary>
    /// Main thread procesing method. This sets up the processing loop and runs it on the thread.
    /// </summary>
    public void ThreadProc()
    {
        using (new DebugLogScope(LogScope))
        {
            bool processed = true;
            while (processed)
            {
                int messageCap = int.MaxValue;
                if (TickRate > 0 && m_frameTimer != null)
                {
                    // Decays the backlog by one unit per frame-length of elapsed time. With
                    // TickRate 50 (a 20 ms frame), a backlog of 30 and 200 ms elapsed, 10 is
                    // removed, leaving 20.
                    m_messageBacklog = Math.Max(0f, m_messageBacklog - 
                        (m_frameTimer.ElapsedMilliseconds / m_frameTimeMs));
                    // The remaining budget is TickRate minus the rounded-up backlog, so the
                    // example above gives 30. On the first pass, or when TickRate is not positive,
                    // messageCap stays int.MaxValue and is uncapped.
                    messageCap = TickRate - ((int)Math.Ceiling(m_messageBacklog));
                }

                int messagesProcessed;
                processed = ProcessMessages(messageCap, out messagesProcessed);

                if (TickRate > 0)
                {
                    m_messageBacklog += messagesProcessed;
                    // Restarted after each call, so the next decay measures only the time since
                    // this call.
                    m_frameTimer = Stopwatch.StartNew();

                    // An exact match means the whole budget was used, so the queue may be
                    // outpacing the cap.
                    if (messageCap == messagesProcessed)
                        ShardEngineDebug.DebugLog(TraceEventType.Warning, "[MessageProcessor][" + WorkerName +
                            "] Message cap exceeded. Increase cap limit or investigate cause.");
                }

                Pump.EndFrame();

                // Yields for a moment between passes so the loop does not spin a core.
                System.Threading.Thread.Sleep(1);
            }
            OnShutdown();

            // Set only after OnShutdown returns, so code watching this flag sees cleanup already
            // finished.
            ShutdownState.ShutdownComplete = true;
        }
    }

    /// <summary>
    /// Main method for cleanup when shutting down. This can be overridden to save processing time.
    /// </summary>
    public virtual void OnShutdown() { }
    public virtual void QueueMessage(LogMessage message) { MessageQueue.Enqueue(message); }

    /// <summary>
    /// Main method body for processing messages in the queue.
    /// Derived classes override this.
    /// </summary>
    /// <param name="messageCap">Number of messages to allow in this logic run.</param>
    /// <param name="messagesProcessed">Number of messages processed in this slice.</param>
    /// <returns>True if more time is needed to complete this task.</returns>
    protected virtual bool ProcessMessages(int messageCap, out int messagesProcessed) { messagesProcessed = 0; return false; }
}
