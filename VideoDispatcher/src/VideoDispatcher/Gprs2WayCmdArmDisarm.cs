/*
 * Arm and disarm commands for the GPRS two-way protocol, where each subclass only fixes which
 * command code the shared Gprs2WayCommand is built with. All of them ask for an acknowledgement,
 * are not encrypted and carry no data, so the serialized payload ends right after the command
 * code.
 */
namespace VideoDispatcher
{
    /// <summary>
    /// The cast to byte[] selects the byte-array base constructor; a bare null would match the
    /// string overload as well and be ambiguous.
    /// </summary>
    public class Gprs2WayCmdArmDisarm : Gprs2WayCommand
	{
		public Gprs2WayCmdArmDisarm(TGprsV2WayCmd a_Command, string a_CmsSeqNum, string a_CmdSeqNum, 
			string a_AccountNumber, string a_UserType, string a_UserPassword)
			:base(a_Command, a_CmsSeqNum, a_CmdSeqNum, a_AccountNumber, a_UserType, a_UserPassword, true, false, (byte[])null)
		{
		}
	}

	/// <summary>
	/// The concrete commands below differ only in the TGprsV2WayCmd value they pass up.
	/// </summary>
	public class Gprs2WayCmdDisarm : Gprs2WayCmdArmDisarm
	{
		public Gprs2WayCmdDisarm(string a_CmsSeqNum, string a_CmdSeqNum, 
			string a_AccountNumber, string a_UserType, string a_UserPassword)
			:base(TGprsV2WayCmd.disarm, a_CmsSeqNum, a_CmdSeqNum, a_AccountNumber, a_UserType, a_UserPassword)
		{

		}
	}

	public class Gprs2WayCmdArmAway : Gprs2WayCmdArmDisarm
	{
		public Gprs2WayCmdArmAway(string a_CmsSeqNum, string a_CmdSeqNum,
			string a_AccountNumber, string a_UserType, string a_UserPassword)
			:base(TGprsV2WayCmd.armAway, a_CmsSeqNum, a_CmdSeqNum, a_AccountNumber, a_UserType, a_UserPassword)
		{

		}
	}

	public class Gprs2WayCmdArmHome : Gprs2WayCmdArmDisarm
	{
		public Gprs2WayCmdArmHome(string a_CmsSeqNum, string a_CmdSeqNum,
			string a_AccountNumber, string a_UserType, string a_UserPassword)
			:base(TGprsV2WayCmd.armHome, a_CmsSeqNum, a_CmdSeqNum, a_AccountNumber, a_UserType, a_UserPassword)
		{

		}
	}

	public class Gprs2WayCmdArmPartial : Gprs2WayCmdArmDisarm
	{
		public Gprs2WayCmdArmPartial(string a_CmsSeqNum, string a_CmdSeqNum,
			string a_AccountNumber, string a_UserType, string a_UserPassword)
			:base(TGprsV2WayCmd.armPartial, a_CmsSeqNum, a_CmdSeqNum, a_AccountNumber, a_UserType, a_UserPassword)
		{

		}
	}
}
