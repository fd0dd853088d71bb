/*
 * Remote-connection command that carries an IP address and a port as its data and does not set the
 * ack-request bit.
 */
namespace VideoDispatcher
{
	public class Gprs2WayCmdRemoteConnection : Gprs2WayCommand
	{
		/// <summary>
		/// Command sequence "9000" makes IsGeneratedByIpReceiver true, and user type "03" with an
		/// empty password fits that type's 0–0 length range. The port is padded to five digits
		/// ("80" becomes "00080"), and no CMS ack is required.
		/// </summary>
		internal Gprs2WayCmdRemoteConnection(string a_AccountNumber, string a_IpAddress, string a_Port)
			:base(TGprsV2WayCmd.RemoteConnection, "0", "9000", a_AccountNumber, "03", string.Empty, false, false, string.Concat(a_IpAddress, a_Port.PadLeft(5, '0')))
		{
			m_CmsAckRequired = false;
		}

		/// <summary>
		/// Here the port is appended exactly as given, without padding.
		/// </summary>
		internal Gprs2WayCmdRemoteConnection(string a_CmsSeqNum, string a_CmdSeqNum,
			string a_AccountNumber, string a_UserType, string a_UserPassword, string a_IpAddress, string a_Port)
			:base(TGprsV2WayCmd.RemoteConnection, a_CmsSeqNum, a_CmdSeqNum, a_AccountNumber, a_UserType, a_UserPassword, false, false, string.Concat(a_IpAddress, a_Port))
		{
		}

	}
}
