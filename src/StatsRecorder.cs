/*
 * Tracks per-message-type counts, byte totals and byte maxima for incoming and outgoing traffic,
 * each in its own ring of BucketCount per-frame dictionaries. Add calls write into the ring's
 * current slot. EndFrame advances both rings and empties the slot it lands on, so once a ring
 * wraps, the oldest frame drops out. GetStatsEntry merges every non-null slot per type into
 * averages. Each ring's methods are serialized by a lock on its slot array.
 */
using System;
using System.Collections.Generic;

public class StatsRecorder
{
	public class BucketRing
	{
		private class BucketEntry
		{
			public int Count;
			public int Total;
			public int Max;
		}

		/// <summary>
		/// One dictionary per frame, keyed by message type. A slot stays null until it is first
		/// used, and GetRunningEntries skips null slots when counting frames.
		/// </summary>
		private Dictionary<string, BucketEntry>[] tally = new Dictionary<string, BucketEntry>[BucketCount];

		/// <summary>
		/// Index of the current frame's slot, kept in 0..BucketCount-1.
		/// </summary>
		private int head;

		public void Reset()
		{
			lock (tally)
			{
				// Nulling the slots, rather than clearing their dictionaries, also removes them
				// from the frame count used for averages.
				Array.Clear(tally, 0, tally.Length);
				head = 0;
			}
		}

		public void EndFrame()
		{
			lock (tally)
			{
				// With 10000 slots, the 10000th call after a Reset brings head back to slot 0 and
				// wipes that frame's data.
				head = (head + 1) % BucketCount;
				// The slot is emptied or allocated, so this frame counts toward averages even if
				// it receives no messages.
				if (tally[head] != null)
				{
					tally[head].Clear();
				}
				else
				{
					tally[head] = new Dictionary<string, BucketEntry>();
				}
			}
		}

		public void AddMessage(string type, int bytes)
		{
			lock (tally)
			{
				// Only the slot of the first frame since start or Reset can be null here.
				if (tally[head] == null)
				{
					tally[head] = new Dictionary<string, BucketEntry>();
				}
				if (!tally[head].ContainsKey(type))
				{
					// The first message of a type in this frame starts its Max at its own size.
					tally[head][type] = new BucketEntry
					{
						Count = 1,
						Total = bytes,
						Max = bytes
					};
					return;
				}
				BucketEntry bucketEntry = tally[head][type];
				bucketEntry.Count++;
				bucketEntry.Total += bytes;
				if (bytes > bucketEntry.Max)
				{
					bucketEntry.Max = bytes;
				}
			}
		}

		/// <summary>
		/// Averages are taken over non-null slots. For example, 3 such frames holding 6 messages of
		/// 600 bytes in total give Weight 100 and Cost 2. With no slots, the result is empty and
		/// nothing is divided.
		/// </summary>
		public ItemRecord[] GetRunningEntries()
		{
			int frameCount = 0;
			Dictionary<string, BucketEntry> combined = new Dictionary<string, BucketEntry>();
			lock (tally)
			{
				foreach (Dictionary<string, BucketEntry> frame in tally)
				{
					if (frame == null)
					{
						continue;
					}
					foreach (KeyValuePair<string, BucketEntry> item in frame)
					{
						if (!combined.ContainsKey(item.Key))
						{
							combined[item.Key] = new BucketEntry
							{
								Count = item.Value.Count,
								Total = item.Value.Total,
								Max = item.Value.Max
							};
							continue;
						}
						BucketEntry bucketEntry = combined[item.Key];
						bucketEntry.Count += item.Value.Count;
						bucketEntry.Total += item.Value.Total;
						if (item.Value.Max > bucketEntry.Max)
						{
							bucketEntry.Max = item.Value.Max;
						}
					}
					// A slot with no messages still counts, which lowers every type's Cost.
					frameCount++;
				}
			}
			ItemRecord[] entries = new ItemRecord[combined.Count];
			Dictionary<string, BucketEntry>.Enumerator enumerator = combined.GetEnumerator();
			int index = 0;
			while (enumerator.MoveNext())
			{
				if (enumerator.Current.Key != null)
				{
					entries[index] = new ItemRecord();
					entries[index].Label = enumerator.Current.Key;
					entries[index].Weight = (float)enumerator.Current.Value.Total / (float)enumerator.Current.Value.Count;
					// Cost is messages per counted frame, while Weight is mean bytes per message
					// and Quantity is the largest single message.
					entries[index].Cost = (float)enumerator.Current.Value.Count / (float)frameCount;
					entries[index].Quantity = enumerator.Current.Value.Max;
					index++;
				}
			}
			return entries;
		}
	}

	public static readonly int BucketCount = 10000;

	private BucketRing incomingStats = new BucketRing();

	private BucketRing outgoingStats = new BucketRing();

	public virtual void ResetStats()
	{
		incomingStats.Reset();
		outgoingStats.Reset();
	}

	public virtual void EndFrame()
	{
		incomingStats.EndFrame();
		outgoingStats.EndFrame();
	}

	public void AddIncomingMessage(string type, int bytes)
	{
		incomingStats.AddMessage(type, bytes);
	}

	public void AddOutgoiningMessage(string type, int bytes)
	{
		outgoingStats.AddMessage(type, bytes);
	}

	public virtual ItemBatch GetStatsEntry()
	{
		// Incoming results go in Items and outgoing results in Extras, each computed under its own
		// ring's lock.
		return new ItemBatch
		{
			Items = incomingStats.GetRunningEntries(),
			Extras = outgoingStats.GetRunningEntries()
		};
	}
}
