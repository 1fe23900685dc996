/*
 * Collects per-message counts and sizes over a ring of the last 10000 frames, separately for
 * incoming and outgoing traffic. Callers record each message with AddIncomingMessage or
 * AddOutgoiningMessage, the processor loop calls EndFrame once per pass to move to the next slot,
 * and GetStatsEntry folds all slots into per-name averages. Each collector locks its frame array,
 * so recording and reading may happen on different threads.
 */
using System.Collections.Generic;

namespace MessageCore
{
	public enum NetworkEngine
	{
		Lidgren,
	}

	public class MessageProcessorStats
	{
        /// <summary>
        /// Number of frames kept. Once the ring wraps, the oldest frame's data is dropped as its
        /// slot is reused.
        /// </summary>
        public static readonly int c_TrackedFrameCount = 10000;
        
        public class MessageStatsData
        {
            /// <summary>
            /// One dictionary per frame slot, created lazily. The array is also the lock object,
            /// which is why Reset clears it in place rather than replacing it.
            /// </summary>
            private Dictionary<string, MessageStatsDataEntry>[] runningFrames = new Dictionary<string, MessageStatsDataEntry>[MessageProcessorStats.c_TrackedFrameCount];
            private int curFrameIndex = 0;

            /// <summary>
            /// Adds to the current frame only. Entries are reference types, so updating curEntry
            /// changes the stored value in place.
            /// </summary>
            public void AddMessage(string _messageName, int _messageSize)
            {
                lock (runningFrames)
                {
                    if (runningFrames[curFrameIndex] == null)
                    {
                        runningFrames[curFrameIndex] = new Dictionary<string, MessageStatsDataEntry>();
                    }

                    if (!runningFrames[curFrameIndex].ContainsKey(_messageName))
                    {
                        runningFrames[curFrameIndex][_messageName] = new MessageStatsDataEntry()
                        {
                            totalMessages = 1,
                            totalMessageSize = _messageSize,
                            maxSize = _messageSize
                        };
                    }
                    else
                    {
                        MessageStatsDataEntry curEntry = runningFrames[curFrameIndex][_messageName];
                        curEntry.totalMessages++;
                        curEntry.totalMessageSize += _messageSize;

                        if (_messageSize > curEntry.maxSize)
                        {
                            curEntry.maxSize = _messageSize;
                        }
                    }
                }
            }

            /// <summary>
            /// Sums every non-null frame per message name into fresh entries, leaving frame data
            /// untouched. validFrameCount counts non-null slots even when they are empty, so idle
            /// frames lower MessagesPerFrame. Example: three tracked frames, with A sent twice at
            /// 10 and 30 bytes in one frame and once at 20 in another, give AverageSize 20, MaxSize
            /// 30 and MessagesPerFrame 1.
            /// </summary>
            public MessageRunningStatsEntry[] GetRunningEntries()
            {
                //combine entries into a dictionary for easier indexing
                int validFrameCount = 0;
                var combinedEntries = new Dictionary<string, MessageStatsDataEntry>();

                lock (runningFrames)
                {
                    foreach (var aggregateFrame in runningFrames)
                    {
                        if (aggregateFrame != null)
                        {
                            foreach (var frameEntry in aggregateFrame)
                            {
                                if (!combinedEntries.ContainsKey(frameEntry.Key))
                                {
                                    combinedEntries[frameEntry.Key] = new MessageStatsDataEntry()
                                    {
                                        totalMessages = frameEntry.Value.totalMessages,
                                        totalMessageSize = frameEntry.Value.totalMessageSize,
                                        maxSize = frameEntry.Value.maxSize,
                                    };
                                }
                                else
                                {
                                    MessageStatsDataEntry curEntry = combinedEntries[frameEntry.Key];
                                    curEntry.totalMessages += frameEntry.Value.totalMessages;
                                    curEntry.totalMessageSize += frameEntry.Value.totalMessageSize;

                                    if (frameEntry.Value.maxSize > curEntry.maxSize)
                                    {
                                        curEntry.maxSize = frameEntry.Value.maxSize;
                                    }
                                }
                            }
                            validFrameCount++;
                        }
                    }
                }

                // An entry exists only after a message was added to a counted frame, so
                // totalMessages and validFrameCount are both above zero here.
                MessageRunningStatsEntry[] statEntries = new MessageRunningStatsEntry[combinedEntries.Count];
                Dictionary<string, MessageStatsDataEntry>.Enumerator entryEnumerator = combinedEntries.GetEnumerator();
                int entryIndex = 0;
                while (entryEnumerator.MoveNext())
                {
                    if (entryEnumerator.Current.Key != null)
                    {
                        statEntries[entryIndex] = new MessageRunningStatsEntry();
                        statEntries[entryIndex].MessageName = entryEnumerator.Current.Key;
                        statEntries[entryIndex].AverageSize = (float)entryEnumerator.Current.Value.totalMessageSize / (float)entryEnumerator.Current.Value.totalMessages;
                        statEntries[entryIndex].MessagesPerFrame = (float)entryEnumerator.Current.Value.totalMessages / (float)validFrameCount;
                        statEntries[entryIndex].MaxSize = entryEnumerator.Current.Value.maxSize;
                        entryIndex++;
                    }
                }

                return statEntries;
            }

            /// <summary>
            /// Advances the slot index with wraparound and empties the slot it lands on, which held
            /// the oldest frame, so the new frame starts from zero.
            /// </summary>
            public void EndFrame()
            {
                lock (runningFrames)
                {
                    curFrameIndex = (curFrameIndex + 1) % MessageProcessorStats.c_TrackedFrameCount;

                    //clear out old frame
                    if (runningFrames[curFrameIndex] != null)
                    {
                        runningFrames[curFrameIndex].Clear();
                    }
                    else
                    {
                        runningFrames[curFrameIndex] = new Dictionary<string, MessageStatsDataEntry>();
                    }
                }
            }

            /// <summary>
            /// Sets every slot back to null and restarts at slot 0, so the frame count used for
            /// averages starts over.
            /// </summary>
            public void Reset()
            {
                lock (runningFrames)
                {
                    System.Array.Clear(runningFrames, 0, runningFrames.Length);
                    curFrameIndex = 0;
                }
            }

            private class MessageStatsDataEntry
            {
                public int totalMessages = 0;
                public int totalMessageSize = 0;
                public int maxSize = 0;
            }
        }

        /// <summary>
        /// Incoming and outgoing traffic use separate collectors, so their statistics never mix.
        /// </summary>
        MessageStatsData IncomingMessageStatCollector = new MessageStatsData();
        MessageStatsData OutgoingMessageStatCollector = new MessageStatsData();
        
		public virtual MessageProcessorStatEntry GetStatsEntry()
		{
			var entry = new MessageProcessorStatEntry();
			entry.IncomingMessageStats = IncomingMessageStatCollector.GetRunningEntries();
			entry.OutgoingMessageStats = OutgoingMessageStatCollector.GetRunningEntries();
			return entry;
		}

		public virtual void ResetStats()
		{
			IncomingMessageStatCollector.Reset();
			OutgoingMessageStatCollector.Reset();
		}

		public void AddIncomingMessage(string _messageName, int _messageSize)
		{
			IncomingMessageStatCollector.AddMessage(_messageName, _messageSize);
		}

		public void AddOutgoiningMessage(string _messageName, int _messageSize)
		{
			OutgoingMessageStatCollector.AddMessage(_messageName, _messageSize);
		}
        
		/// <summary>
		/// Called once per ThreadProc pass. Both collectors advance together, so their frames stay
		/// aligned.
		/// </summary>
		public virtual void EndFrame()
		{
			IncomingMessageStatCollector.EndFrame();
		    OutgoingMessageStatCollector.EndFrame();
		}
	}
}
