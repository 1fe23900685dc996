/*
 * Holds one module's name, namespaces and message handlers, plus the thread-safe queues that other
 * threads fill for it. Producers enqueue IncomingMessages and ModuleConnectionUpdates. The
 * module's own thread calls ProcessMessages, which first applies connection updates through the
 * OnModuleConnect and OnModuleDisconnect hooks, then passes each incoming message to the handler
 * registered for its name.
 */
using System;
using System.Collections.Generic;
using CoreUtil;


namespace MessageCore {

	public class MessageModule {
		public string					ModuleName
		{ 
			get { return moduleName; } 
		}
		public ThreadSafeList<string>	RegisteredNamespaces
		{ 
			get { return tsRegisteredNamespaces; } 
		}

		public ThreadSafeDictionary<string, bool> ResponseMessages
		{
			get { return tsResponseMessages; }
		}

		public ThreadSafeQueue<IncomingMessage> IncomingMessages
		{
			get { return tsIncomingMessages; }
		}

		public ThreadSafeQueue<ModuleConnectionUpdate> ModuleConnectionUpdates
		{
			get { return tsModuleConnectionUpdates; }
		}

		public MessageSystem	MessageSystem
		{
			get { return messageSystem; }
		}

		public string			LocalSessionId
		{
			get { return localSessionId; }
			set { localSessionId = value; }
		}

		public ThreadShutdownState ShutdownState = new ThreadShutdownState();

		/// <summary>
		/// Keyed by message name, with one handler per name; only ProcessMessages reads it.
		/// </summary>
		protected Dictionary<string, Action<IncomingMessage>> messageHandlers = new Dictionary<string, Action<IncomingMessage>>();

		protected ThreadSafeQueue<IncomingMessage>	tsIncomingMessages = new ThreadSafeQueue<IncomingMessage>();
		protected ThreadSafeList<string>			tsRegisteredNamespaces = new ThreadSafeList<string>();
		protected ThreadSafeDictionary<string, bool>				tsResponseMessages = new ThreadSafeDictionary<string, bool>();
		protected ThreadSafeQueue<ModuleConnectionUpdate>	tsModuleConnectionUpdates = new ThreadSafeQueue<ModuleConnectionUpdate>();

		protected MessageSystem		messageSystem;

		protected string			moduleName;
		protected string			localSessionId;

		public MessageModule(MessageSystem _messageSystem, string _moduleName, List<string> _registeredNamespaces) {
			messageSystem = _messageSystem;
			moduleName = _moduleName;
			tsRegisteredNamespaces.AddRange(_registeredNamespaces);
		}

		/// <summary>
		/// Throws if _messageName already has a handler. With _sendsResponse set, the name is also
		/// recorded in ResponseMessages.
		/// </summary>
		public void RegisterHandler(string _messageName, Action<IncomingMessage> _handler, bool _sendsResponse = false) {
            if (messageHandlers.ContainsKey(_messageName))
            {
                throw new Exception("Message module only supports one handler per message");
            }
            messageHandlers.Add(_messageName, _handler);

			if (_sendsResponse) {
				tsResponseMessages.AddIfNotExist(_messageName, true);
			}
		}
			
		/// <summary>
		/// Connection updates are applied before any message, so handlers see remote modules
		/// already added or removed. Messages whose name has no handler are dequeued and discarded,
		/// and the return value counts only handled messages.
		/// </summary>
		public virtual int ProcessMessages() {
			ModuleConnectionUpdate connectionUpdate;
			while (tsModuleConnectionUpdates.TryDequeue(out connectionUpdate)) {
				if (connectionUpdate.IsConnect) {
					OnModuleConnect(connectionUpdate.SessionId, connectionUpdate.ModuleName);
				} else {
					OnModuleDisconnect(connectionUpdate.SessionId, connectionUpdate.ModuleName);
				}
			}

            int processed = 0;
			IncomingMessage message;
			while (tsIncomingMessages.TryDequeue(out message)) {
                if (messageHandlers.ContainsKey(message.Message.MessageName))
                {
                    messageHandlers[message.Message.MessageName].Invoke(message);
                    processed++;
                }
			}
            return processed;
        }

		/// <summary>
		/// Hooks for subclasses; both are empty by default.
		/// </summary>
		protected virtual void OnModuleConnect(string _sessionId, string _moduleName) {
		}

		protected virtual void OnModuleDisconnect(string _sessionId, string _moduleName) {
		}
	}
}
