using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// The service registry: the host registers its services by interface type, and the library
    /// fetches them with GetService, which gives null for a service nobody registered.
    /// </summary>
    public class ServiceManager
    {
        private static readonly ServiceManager _instance = new ServiceManager();
        private static IDispatcher _mainDispatcher;

        private readonly ConcurrentDictionary<Type, object> _services = new ConcurrentDictionary<Type, object>();

        public static ServiceManager Instance
        {
            get { return _instance; }
        }

        public static AlsarenOsPlatform Os { get; } =
            OperatingSystem.IsWindows() ? AlsarenOsPlatform.Windows
            : OperatingSystem.IsLinux() ? AlsarenOsPlatform.Linux
            : OperatingSystem.IsMacOS() ? AlsarenOsPlatform.MacOs
            : AlsarenOsPlatform.Unknown;

        /// <summary>
        /// The host's main dispatcher; unless the host sets one, a VDispatcher made on first use.
        /// </summary>
        public static IDispatcher MainDispatcher
        {
            get
            {
                if (_mainDispatcher == null)
                {
                    Interlocked.CompareExchange(ref _mainDispatcher, new VDispatcher("MainDispatcher"), null);
                }
                return _mainDispatcher;
            }
            set { _mainDispatcher = value; }
        }

        /// <summary>
        /// The dispatcher that runs the calling thread, or null on any other thread.
        /// </summary>
        public static IDispatcher CurrentDispatcher
        {
            get { return VDispatcher.Current; }
        }

        /// <summary>
        /// A value of the [AppSettings] section of the settings file.
        /// </summary>
        public static string AppSettings(string key, string defaultValue)
        {
            return ResourceManager.AppSettings("AppSettings", key, defaultValue);
        }

        public T GetService<T>() where T : class
        {
            object service;
            return _services.TryGetValue(typeof(T), out service) ? (T)service : null;
        }

        /// <summary>
        /// Registers the service under T, replacing an earlier one; null removes it.
        /// </summary>
        public void RegisterService<T>(T service) where T : class
        {
            if (service == null)
            {
                object removed;
                _services.TryRemove(typeof(T), out removed);
            }
            else
            {
                _services[typeof(T)] = service;
            }
        }
    }
}
