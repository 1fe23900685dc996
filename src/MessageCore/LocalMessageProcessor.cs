/*
 * Delivers outgoing messages back into the same message system instead of sending them over a
 * network. QueueMessage keeps only messages addressed to no session or to the empty local session,
 * and each ProcessMessages pass moves up to messageCap of them into messageSystem.ProcessMessage.
 */
using System.Collections.Generic;
using CoreUtil;

namespace MessageCore {

	public class LocalMessageProcessor : MessageProcessor {

		/// <summary>
		/// Creates the processor and registers it with the message system under _identifier; no
		/// reference is returned.
		/// </summary>
		public static void Instantiate(MessageSystem _messageSystem, string _identifier, int _messagePerSecondCap, string _logScopeName) {
			_messageSystem.AddMessageProcessor(_identifier, new LocalMessageProcessor(_messageSystem, _identifier, _messagePerSecondCap, _logScopeName));
		}

		private LocalMessageProcessor(MessageSystem _messageSystem, string _identifier, int _messagePerSecondCap, string _logScopeName) :
			base(_messageSystem, _identifier, _messagePerSecondCap, _logScopeName)
		{
		}

		protected override bool ProcessMessages(int messageCap, out int messagesProcessed) {
            messagesProcessed = 0;
			List<OutgoingMessage> local = new List<OutgoingMessage>();
			OutgoingMessage message;
			// Dequeues first and delivers afterwards, so messages queued during delivery wait for
			// the next pass.
			while (messageCap > 0 && tsOutgoingQueue.TryDequeue(out message)) {
				local.Add(message);
				messageCap--;
			}

            for (int i = 0; i < local.Count; i++) {
                //Check if this message is destined for us? If we've got no sessions, assume yes.
                if (local[i].SessionIds != null) {
                    bool send = false;
                    foreach (string sessionId in local[i].SessionIds) {
                        if (sessionId == "") {
                            send = true;
                            break;
                        }
                    }

                    if (send) {
                        messageSystem.ProcessMessage("", local[i].Message, true);
                    }
                } else {
                    messageSystem.ProcessMessage("", local[i].Message, true);
                }
                messagesProcessed++;
            }

            return !ShutdownState.ShouldShutdown;
        }

		public override void QueueMessage(OutgoingMessage _message) {
			bool queue = true;
			if (_message.SessionIds != null) {
				queue = false;
				foreach (string sessionId in _message.SessionIds) {
					if (sessionId == "") {
						queue = true;
						break;
					}
				}
			}
			if (queue) {
				tsOutgoingQueue.Enqueue(_message);
			}
        }
	}
}
