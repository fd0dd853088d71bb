/*
 * PGM on/off command whose data is the PGM id followed by a single state digit.
 */
using System;
using System.Text;

namespace VideoDispatcher
{
    public class Gprs2WayCmdPgmOnOff : Gprs2WayCommand
	{
        internal Gprs2WayCmdPgmOnOff(string a_CmsSeqNum, string a_CmdSeqNum, 
			string a_AccountNumber, string a_UserType, string a_UserPassword, string a_PgmID, string a_PgmState)
            : base(TGprsV2WayCmd.PgmOnOff, a_CmsSeqNum, a_CmdSeqNum, a_AccountNumber, a_UserType, a_UserPassword, false, false, string.Concat(a_PgmID, getPgmState(a_PgmState)))
		{
		}

		/// <summary>
		/// "O" or "o" maps to "0" and "C" or "c" to "1"; any other text yields an empty string, so
		/// the data is just the id. A null state throws.
		/// </summary>
		private static string getPgmState(string a_PgmState)
		{
			string retValue = string.Empty;
			if(a_PgmState.ToUpper().Equals("O"))
			{
				retValue = "0";
			}
			else if(a_PgmState.ToUpper().Equals("C"))
			{
				retValue = "1";
			}
			return retValue;
		}
		
		/// <summary>
		/// Only the data "10" or "11" passes, so the id must be exactly "1" and the state must have
		/// been recognized; then the base credential check applies.
		/// </summary>
		public override bool isParameterValid()
		{
			bool retVal = true;
			string pgmIdAndState = System.Text.Encoding.ASCII.GetString(m_data);
			if (!pgmIdAndState.Equals("10") && !pgmIdAndState.Equals("11"))
			{
				retVal = false;
			}
			return (retVal && base.isParameterValid());
		}
	}
}
