/*
 * Base worker that runs a message loop on its own thread and limits how many messages each pass
 * may handle. Subclasses supply ProcessMessages. ThreadProc calls it repeatedly with a cap derived
 * from messagePerSecondCap, ends a stats frame after each pass, and calls OnShutdown once
 * ProcessMessages returns false.
 */
using CoreUtil;
using System;
using System.Diagnostics;
using System.Threading;

namespace MessageCore {
	public class MessageProcessor {

		public MessageProcessorStats MessageStats
        {
			get { return statsModule; }
		}

		//Thread Management
		public ThreadShutdownState ShutdownState = new ThreadShutdownState();

		protected string		logScopeName;
		protected string		identifier;

		protected MessageSystem	messageSystem;

		protected int	messagePerSecondCap;
		private float messageDelayMS;
		private float messageCapValue;

		protected ThreadSafeQueue<OutgoingMessage>	tsOutgoingQueue = new ThreadSafeQueue<OutgoingMessage>();
		
		protected MessageProcessorStats	statsModule;

		private Stopwatch	frameCounter;
		
		public MessageProcessor(MessageSystem _messageSystem, string _identifier, int _messagePerSecondCap, string _logScopeName) {
			identifier = _identifier;
			messageSystem = _messageSystem;
			messagePerSecondCap = _messagePerSecondCap;
			if (messagePerSecondCap > 0) {
				// Milliseconds of budget that one message uses: a cap of 100 per second gives 10
				// ms. A cap of zero or less means no limit.
				messageDelayMS = 1.0f / messagePerSecondCap * 1000.0f;
			}
			logScopeName = _logScopeName;

			statsModule = new MessageProcessorStats();
		}

		public void ThreadProc() {
			using (new DebugLogScope(logScopeName)) {
				bool shouldLoop = true;
				while (shouldLoop) {
					int messageCap = int.MaxValue;
					if (messagePerSecondCap > 0) {
						if (frameCounter != null) {
							// messageCapValue is the recent message count, which decays by one per
							// messageDelayMS elapsed since the previous pass. Example with a cap
							// of 100: 30 processed, then 50 ms elapsed, gives 30 - 5 = 25, so this
							// pass may take 75. The first pass has no stopwatch yet and gets
							// int.MaxValue.
							messageCapValue = Math.Max(0, messageCapValue - (frameCounter.ElapsedMilliseconds / messageDelayMS));
							messageCap = messagePerSecondCap - (int)Math.Ceiling(messageCapValue);
						}
					}

					int messagesProcessed;
					shouldLoop = ProcessMessages(messageCap, out messagesProcessed);

					if (messagePerSecondCap > 0) {
						messageCapValue += messagesProcessed;

						frameCounter = Stopwatch.StartNew();

						// A pass that used its whole allowance logs a warning.
						if (messageCap == messagesProcessed) {
							ShardEngineDebug.DebugLog(TraceEventType.Warning, "[MessageProcessor][" + identifier + "] Message cap exceeded. Increase cap limit or investigate cause.");
						}
					}

					//Stat Management
					statsModule.EndFrame();
					
					Thread.Sleep(1);
				}

				OnShutdown();

				ShutdownState.ShutdownComplete = true;
			}
		}

		protected virtual bool ProcessMessages(int messageCap, out int messagesProcessed) {
			throw new System.NotSupportedException();
		}

		public virtual void OnShutdown() {}

		public virtual void QueueMessage(OutgoingMessage _message) {
			tsOutgoingQueue.Enqueue(_message);
		}
	}
}
