/*
 * Builds a remote look-in command whose data is a two-hex-digit zone bitmask followed by an
 * optional data-type code.
 */
namespace VideoDispatcher
{
    public class Gprs2WayCmdImageRequest : Gprs2WayCommand
	{
		internal Gprs2WayCmdImageRequest(string a_CmsSeqNum, string a_CmdSeqNum,
            string a_AccountNumber, string a_UserType, string a_UserPassword, string a_ZoneId, string a_DataType)
			:base(TGprsV2WayCmd.RemoteLookIn, a_CmsSeqNum, a_CmdSeqNum, a_AccountNumber, a_UserType, a_UserPassword, true, false, getRemoteLookInData(a_ZoneId, a_DataType, a_CmdSeqNum) )
		{

		}

		/// <summary>
		/// Zones 25 to 30 become a single bit: zone 27 gives 1 &lt;&lt; 2 = 4, written "04", and
		/// zone 30 with "2001" gives "20" + "02" = "2002". Any other zone, or text that does not
		/// parse (TryParse leaves 0), gives "00". Data type "2051" appends "01", "2001" appends
		/// "02", and anything else appends nothing.
		/// </summary>
		static string getRemoteLookInData(string a_ZoneId, string a_DataType, string a_CmdSeqNum)
		{
			string retVal = string.Empty;
			int zoneId;
			if (int.TryParse(a_ZoneId, out zoneId))
			{
				if ((zoneId >= 25) && (zoneId <= 30))
				{
					zoneId -= 25;
					zoneId = 1 << zoneId;
				}
				else
				{
					zoneId = 0x00;
				}
			}
			retVal += zoneId.ToString("X").PadLeft(2, '0');
            switch (a_DataType)
            {
                case "2051":
                    retVal += "01";
                    break;
                case "2001":
                    retVal += "02";
                    break;
                default:
                    break;
            }
			return retVal;
		}

		/// <summary>
		/// Data that starts with "00" means the zone was outside 25–30, so it fails before the base
		/// user-type and password check runs; getRemoteLookInData always supplies at least these
		/// two characters.
		/// </summary>
		public override bool isParameterValid()
		{
			bool retVal = true;
			if( (m_data[0] == '0') && (m_data[1] == '0') )
			{
				retVal = false;
			}
			return (retVal && base.isParameterValid());
		}

	}
}
