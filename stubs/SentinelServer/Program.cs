// Stands in for the station's Sentinel EventProcessor service (WCF, BasicHttpBinding), to which
// CommServerSentinel sends its events. It prints each event it gets and answers Success.
//
// Usage: SentinelServer.exe [address]
// Without an address it listens where the receiver sends: SentinelIP:SentinelPort + SentinelParameters
// from Config.mdb in its own folder.
using System;
using System.ServiceModel;
using VideoDispatcher;
using www.alrelin.com._2010.schemas;

namespace SentinelServer
{
    class EventProcessor : IEventProcessor
    {
        public SentinelEventResponse SendEvent(SentinelEvent sentinelEvent)
        {
            foreach (Event e in sentinelEvent.Events)
            {
                string zone = e.AlarmSystem == null || e.AlarmSystem.Zone == null ? "" :
                    e.AlarmSystem.Zone.ZoneID + " (" + e.AlarmSystem.Zone.Label + ")";
                string media = e.Media == null ? "none" : e.Media.Length + " bytes " + e.Media.Extension;
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} entity {1} event {2} zone {3} media {4}",
                    e.ActivationTime, sentinelEvent.EntityDetails.EntityID, e.EventType, zone, media);
            }
            SentinelEventResponse response = new SentinelEventResponse();
            response.Success = true;
            response.Message = "OK";
            return response;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            string address;
            if (args.Length > 0)
                address = args[0];
            else
            {
                // The same address CommServerSentinel forms.
                ConfigDB conf = new ConfigDB(false);
                string ip = conf.Query("Config", "VarName", "SentinelIP", "VarValue");
                if (!ip.Contains("http:"))
                    ip = "http://" + ip;
                string parameters = conf.Query("Config", "VarName", "SentinelParameters", "VarValue");
                if (!parameters.StartsWith("/"))
                    parameters = "/" + parameters;
                address = ip + ":" + conf.Query("Config", "VarName", "SentinelPort", "VarValue") + parameters;
            }

            BasicHttpBinding binding = new BasicHttpBinding();
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;

            ServiceHost host = new ServiceHost(typeof(EventProcessor));
            host.AddServiceEndpoint(typeof(IEventProcessor), binding, address);
            host.Open();
            Console.WriteLine("EventProcessor stand-in listening at " + address + " (Ctrl+C ends it)");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
