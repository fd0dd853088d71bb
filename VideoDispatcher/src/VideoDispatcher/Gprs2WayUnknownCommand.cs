/*
 * Command with code Unknown, so isCommandCodeValid returns false for it; it asks for an ack,
 * carries no data, and its first sequence argument is stored as the CMS sequence number.
 */
namespace VideoDispatcher
{
    public class Gprs2WayUnknownCommand : Gprs2WayCommand
	{
		public Gprs2WayUnknownCommand(string a_MtxmlSeqNum, 
									string a_CmdSeqNum, 
									string a_AccountNumber, 
									string a_UserType,
			                        string a_UserPassword)
			:base(TGprsV2WayCmd.Unknown, a_MtxmlSeqNum, a_CmdSeqNum, a_AccountNumber, a_UserType, a_UserPassword, true, false, (byte[])null)
		{

		}
	}
}
