// Stand-in for the maker's CoreUtil library (not available): per-thread log scopes, trace modules
// that write to a file, and the small helpers the message system calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CoreUtil
{
    /// <summary>
    /// Makes name the current log scope of this thread until disposed.
    /// </summary>
    public class DebugLogScope : IDisposable
    {
        [ThreadStatic]
        private static Stack<string> scopes;

        public DebugLogScope(string name)
        {
            if (scopes == null)
            {
                scopes = new Stack<string>();
            }
            scopes.Push(name);
        }

        internal static string Current
        {
            get { return scopes == null || scopes.Count == 0 ? null : scopes.Peek(); }
        }

        public void Dispose()
        {
            scopes.Pop();
        }
    }

    /// <summary>
    /// Writes events at or above its source level to the files added to it.
    /// </summary>
    public class TraceModule
    {
        private readonly TraceSource source;

        public TraceModule(string name)
        {
            source = new TraceSource(name, SourceLevels.Off);
            source.Listeners.Clear();
        }

        public TraceModule AddDebugLogFileListener(string path, SourceLevels level)
        {
            source.Switch.Level = level;
            source.Listeners.Add(new TextWriterTraceListener(path));
            return this;
        }

        internal void Log(TraceEventType eventType, string message)
        {
            lock (source)
            {
                source.TraceEvent(eventType, 0, message);
                source.Flush();
            }
        }
    }

    public static class ShardEngineDebug
    {
        private static readonly ConcurrentDictionary<string, TraceModule> modules = new ConcurrentDictionary<string, TraceModule>();

        public static void AddTraceModule(string scope, TraceModule module)
        {
            modules[scope] = module;
        }

        public static string GetCurrentScope()
        {
            return DebugLogScope.Current;
        }

        /// <summary>
        /// Goes to the trace module registered for this thread's current scope; dropped when there is none.
        /// </summary>
        public static void DebugLog(TraceEventType eventType, string message)
        {
            TraceModule module;
            string scope = GetCurrentScope();
            if (scope != null && modules.TryGetValue(scope, out module))
            {
                module.Log(eventType, message);
            }
        }
    }

    public class ShardsException : Exception
    {
        public ShardsException(string message) : base(message)
        {
        }
    }

    public static class ShardsExtensionMethods
    {
        public static string CombinePaths(string[] paths)
        {
            return Path.Combine(paths);
        }
    }

    public class ThreadShutdownState
    {
        public volatile bool ShouldShutdown;
        public volatile bool ShutdownComplete;
    }
}
