/*
 * Hosts a WCF service on a free loopback port that records what it receives. It builds the
 * Sentinel CMS server against a hand-made configuration pointing at that port, queues one burglary
 * event and returns what arrived. The station can refuse early calls, which shows whether the
 * server sends a refused event again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using IpReceiver.CMSServers;
using VideoDispatcher;
using www.alrelin.com._2010.schemas;
using Xunit;

public class SentinelTests
{
    /// <summary>
    /// Single instance mode lets ServiceHost take this ready-made object, so the test can set
    /// Refuse and read Got on it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    class Station : IEventProcessor
    {
        public List<SentinelEvent> Got = new List<SentinelEvent>();
        public int Refuse;
        /// <summary>
        /// Records every call and succeeds only once more than Refuse calls have arrived: with
        /// Refuse 1 the first call answers busy and the second OK.
        /// </summary>
        public SentinelEventResponse SendEvent(SentinelEvent e)
        {
            lock (Got) Got.Add(e);
            SentinelEventResponse r = new SentinelEventResponse();
            r.Success = Got.Count > Refuse;
            r.Message = r.Success ? "OK" : "busy";
            return r;
        }
    }

    // Settings as Config.mdb holds them, with the station at a free port of this test.
    static ConfigDB Conf(int port)
    {
        DataSet ds = new DataSet();
        ds.Tables.Add("Config").Columns.AddRange(new[] { new DataColumn("VarName"), new DataColumn("VarValue") });
        ds.Tables["Config"].Rows.Add("SentinelIP", "127.0.0.1");
        ds.Tables["Config"].Rows.Add("SentinelPort", port.ToString());
        ds.Tables["Config"].Rows.Add("SentinelParameters", "XMLEventProcessor/Service/EventProcessor");
        ds.Tables.Add("CidCodes").Columns.AddRange(new[] { new DataColumn("Code"), new DataColumn("SIA") });
        ds.Tables["CidCodes"].Rows.Add("1130", "NBA");
        ds.Tables.Add("DevOrUser").Columns.AddRange(new[] { new DataColumn("Code"), new DataColumn("Owner") });
        // The ConfigDB constructor is skipped and the data set is put straight into its private ds
        // field, so no database file is needed.
        ConfigDB conf = (ConfigDB)FormatterServices.GetUninitializedObject(typeof(ConfigDB));
        typeof(ConfigDB).GetField("ds", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(conf, ds);
        return conf;
    }

    static List<SentinelEvent> Send(Station station)
    {
        // Binding to port 0 and stopping finds a port that was free a moment ago for the service.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        ServiceHost host = new ServiceHost(station);
        host.AddServiceEndpoint(typeof(IEventProcessor), new BasicHttpBinding(), "http://127.0.0.1:" + port + "/XMLEventProcessor/Service/EventProcessor");
        host.Open();
        try
        {
            ConfigDB conf = Conf(port);
            // The server class is created by name from the configuration's assembly, with the
            // configuration as its constructor argument.
            BaseCmsServer cms = (BaseCmsServer)Activator.CreateInstance(typeof(ConfigDB).Assembly.GetType("VideoDispatcher.CommServerSentinel"), conf);
            // A burglary (1130) in zone 003 of account 1234, as a panel's message 01 gives it.
            cms.AddToQ(new CidEvent("0001", "1234181130010030", "0", "00001234", conf));
            Stopwatch w = Stopwatch.StartNew();
            // Waits up to 10 s for an accepted call, then 200 ms more so that any extra send shows
            // in the count.
            while (station.Got.Count <= station.Refuse && w.ElapsedMilliseconds < 10000)
                Thread.Sleep(20);
            Thread.Sleep(200);
            lock (station.Got) return new List<SentinelEvent>(station.Got);
        }
        finally
        {
            host.Close();
        }
    }

    [Fact]
    public void CidEventReachesTheStation()
    {
        List<SentinelEvent> got = Send(new Station());
        Assert.Single(got);
        Assert.Equal("1234", got[0].EntityDetails.EntityID);
        Assert.Equal("BA", got[0].Events[0].EventType);
        // Zone 003 in the event key arrives as ZoneID 3.
        Assert.Equal(3, got[0].Events[0].AlarmSystem.Zone.ZoneID);
    }

    [Fact]
    public void RefusedEventIsSentAgain()
    {
        Station station = new Station();
        station.Refuse = 1;
        List<SentinelEvent> got = Send(station);
        Assert.Equal(2, got.Count);
        Assert.Equal("BA", got[1].Events[0].EventType);
    }
}
