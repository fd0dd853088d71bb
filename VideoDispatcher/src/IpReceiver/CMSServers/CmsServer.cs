/*
 * Contract for a server that queues events and panel states, runs custom commands such as clearing
 * its communication queue, and raises events for incoming two-way commands and service requests.
 */
using System.Net.Sockets;
using System;
using VideoDispatcher;

namespace IpReceiver.CMSServers
{
    public enum CustomCommandEnum : Int32
    {
        ClearCommQueue = 128
    }
    interface CmsServer
    {
        void CustomCommand(CustomCommandEnum CustomCommand, ConfigDB conf);
        void AddToQ(BaseEvent BE);
        void AddToQ(PanelStateStruct PSS);
        event EventHandler<Cms2WayEventArgs> TwoWayCmdReceived;
        event EventHandler<Cms2WayServiceArgs> TwoWayServiceReceived;
    }
}
