// Stand-in for BepInEx 5: the plug-in base class, its attribute, paths and the main-thread helper.
// It holds only what HexDvergrAllies uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config beside the running program.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    /// <summary>
    /// Runs work handed to it from other threads on the game's main loop, once per frame.
    /// </summary>
    public sealed class ThreadingHelper : MonoBehaviour, ISynchronizeInvoke
    {
        private static ThreadingHelper _instance;
        private static readonly Thread MainThread = Thread.CurrentThread;
        private readonly Queue<Action> _queue = new Queue<Action>();

        public static ThreadingHelper Instance
        {
            get
            {
                if (!_instance)
                {
                    _instance = new GameObject("BepInEx_ThreadingHelper").AddComponent<ThreadingHelper>();
                }

                return _instance;
            }
        }

        public static ISynchronizeInvoke SynchronizingObject => Instance;

        public bool InvokeRequired => Thread.CurrentThread != MainThread;

        /// <summary>
        /// BepInEx runs the call at once when already on the main thread and returns an
        /// IAsyncResult; this stub always queues it for Update and returns null.
        /// </summary>
        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            lock (_queue)
            {
                _queue.Enqueue(() => method.DynamicInvoke(args));
            }

            return null;
        }

        public object EndInvoke(IAsyncResult result)
        {
            return null;
        }

        /// <summary>
        /// BepInEx waits for the main thread to run the call; this stub runs it on the calling
        /// thread.
        /// </summary>
        public object Invoke(Delegate method, object[] args)
        {
            return method.DynamicInvoke(args);
        }

        private void Update()
        {
            while (true)
            {
                Action action;
                lock (_queue)
                {
                    if (_queue.Count == 0)
                    {
                        return;
                    }

                    action = _queue.Dequeue();
                }

                action();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>Raised for every line logged through any source.</summary>
        public static event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            Console.Error.WriteLine($"[{level,-7}:{SourceName}] {data}");
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The plug-in loader; the project only imports its namespace.</summary>
    public static class Chainloader
    {
    }
}
