// Stand-in for the telemetry client (TeleCollector.Collector) that the wizard reports to: it only
// records the events of its session in memory and sends nothing anywhere.
using System.Collections.Generic;

namespace TeleCollector
{
    public class Collector
    {
        public Collector(string application)
        {
            Application = application;
            Events = new List<KeyValuePair<string, Dictionary<string, string>>>();
        }

        public string Application { get; private set; }

        public List<KeyValuePair<string, Dictionary<string, string>>> Events { get; private set; }

        public bool Closed { get; private set; }

        public void ReportEvent(string name, Dictionary<string, string> properties)
        {
            Events.Add(new KeyValuePair<string, Dictionary<string, string>>(name, properties));
        }

        public void CloseSession()
        {
            Closed = true;
        }
    }
}
