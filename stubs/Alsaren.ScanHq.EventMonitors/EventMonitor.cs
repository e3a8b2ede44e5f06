// Stand-in for the hardware event monitor, which reports power events of the scanner (e.g. the
// system going into hibernation). Without a scanner no such event happens.
using System;

namespace Alsaren.ScanHq.EventMonitors
{
    /// <summary>
    /// The hardware event monitor singleton; HibernateHappens is never raised here.
    /// </summary>
    public class EventMonitor
    {
        private static readonly EventMonitor _instance = new EventMonitor();

        private EventMonitor()
        {
        }

        public static EventMonitor Instance()
        {
            return _instance;
        }

        public event EventHandler HibernateHappens
        {
            add { }
            remove { }
        }
    }
}
