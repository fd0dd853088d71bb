/*
 * Maps a panel type to its display name from the "Web" string section; NotDefined and any unlisted
 * value give an empty string.
 */
namespace VideoDispatcher
{
	public static class SystemType
	{
		public static string getName(TPanelType a_type)
		{
			string name = string.Empty;
			switch (a_type)
			{
				case TPanelType.AlarmView:
					name = Strings.Get("Web", "AlarmView");
					break;
				case TPanelType.Guardian:
					name = Strings.Get("Web", "Guardian");
					break;
				case TPanelType.AVR:
					name = Strings.Get("Web", "AVR");
					break;
				case TPanelType.NotDefined:
				default:
					name = string.Empty;
					break;
			}
			return name;
		}
	}
}
