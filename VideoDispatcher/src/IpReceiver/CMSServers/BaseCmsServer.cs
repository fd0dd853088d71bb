/*
 * Shared base for CMS servers. Subclasses own the outgoing event queue behind AddToQ and getQueue.
 * This class clears that queue on command, re-raises two-way command and service messages through
 * explicitly implemented CmsServer events, and hands out wrapped sequence numbers.
 */
using System;
using VideoDispatcher;
using System.Collections;

namespace IpReceiver.CMSServers
{
	public class Cms2WayEventArgs : EventArgs
	{
		public Gprs2WayCommand Gprs2WayCommand { get; set; }
	}

	public abstract class BaseCmsServer : CmsServer
	{
		public abstract void AddToQ(BaseEvent BE);
		public abstract ArrayList getQueue();
		public virtual void AddToQ(PanelStateStruct PSS) { }

		public void CustomCommand(CustomCommandEnum CustomCommand, ConfigDB conf)
		{
			switch (CustomCommand)
			{
				case CustomCommandEnum.ClearCommQueue:
					int Ctr = 0;
					// Locks on this instance while counting and clearing, so subclass code that
					// touches the queue needs the same lock. The count is logged after the lock is
					// released.
					lock (this)
					{
						ArrayList Comms2Send = getQueue();
						Ctr = Comms2Send.Count;
						Comms2Send.Clear();
					}
					conf.DebugWriteText("CMS Queue Cleared. Deleted " + Ctr.ToString() + " events");
					break;
			}
		}
		#region TwoWayCmdReceived
		private event EventHandler<Cms2WayEventArgs> TwoWayCmdReceived;

		/// <summary>
		/// Static, so one counter is shared by every server instance. A value of -1 means it has
		/// not yet been seeded from the database.
		/// </summary>
		private static int m_SeqNum = -1;

		event EventHandler<Cms2WayEventArgs> CmsServer.TwoWayCmdReceived
		{
			add { TwoWayCmdReceived += value; }
			remove { TwoWayCmdReceived -= value; }
		}
		protected void OnCommandReceived(Cms2WayEventArgs e)
		{
			if (TwoWayCmdReceived != null)
			{
				TwoWayCmdReceived(this, e);
			}
		}
		private event EventHandler<Cms2WayServiceArgs> TwoWayServiceReceived;
		event EventHandler<Cms2WayServiceArgs> CmsServer.TwoWayServiceReceived
		{
			add { TwoWayServiceReceived += value; }
			remove { TwoWayServiceReceived -= value; }
		}
		protected void OnServiceMsgReceived(Cms2WayServiceArgs e)
		{
			if (TwoWayServiceReceived != null)
			{
				TwoWayServiceReceived(this, e);
			}
		}
		#endregion

		//Get next sequence number, wrapped so that it never exceeds a_Max.
		protected int getSeqNum(int a_Max, ConfigDB a_Conf)
		{
			if (m_SeqNum < 0)
			{
				TDB dbConn = new TDB(a_Conf);
				m_SeqNum = dbConn.getNextSequenceNumber();
			}
			else
			{
				m_SeqNum++;
			}
            // Subtracts a_Max until the value is in range. With a_Max 9999, 10000 becomes 1, so
            // wrapped values run from 1 upward.
            while (m_SeqNum > a_Max)
            {
                m_SeqNum -= a_Max;
			}
			return m_SeqNum;
		}
	}
}
