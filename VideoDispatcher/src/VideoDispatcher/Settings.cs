/*
 * Two static tables pair option names with string values: loss timeouts in minutes and keep-alive
 * timeouts in seconds. getValue turns a loss-timeout name into its minute count.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Xml.Serialization;

namespace VideoDispatcher
{
    public static class LossTimeouts
    {
        /// <summary>
        /// Parallel arrays matched by index, so edit both together; "Day" gives 1440 and "Week"
        /// 10080.
        /// </summary>
        private static string[]
            Names_      = new string[] {"Timeout_15_Min", "Timeout_20_Min", "Timeout_30_Min", "Hour", "Day", "Week"},
            Values_     = new string[] {"15",               "20",               "30",           "60",   (24*60).ToString(), (24*7*60).ToString() };// Значения в минутах

        public static string[] 
            Names {get { return Names_;} }
        public static string[] 
            Values {get { return Values_;} }

        public static string getValue(string Name)
        {
            for (byte i = 0; i < Names.Length; i++ )
            {
                if (Name.Equals(Names_[i]))
                    return Values_[i];
            }
            // An unknown name, for example "45", comes back unchanged; a null Name throws at
            // Name.Equals.
            return Name;
        }
    }

    public static class MtxmlKeepAliveTimeouts
    {
        /// <summary>
        /// Parallel by index, so "Disable" maps to "0".
        /// </summary>
        private static string[] 
            Names_        = new string[] {"Disable",  "Timeout_1_Min",    "Timeout_5_Min",    "Timeout_10_Min",               },
            Values_       = new string[] {"0",        "60",               "300",               "600",                           }; //Значения в секундах

        public static string[] 
            Names {get { return Names_;} }
        public static string[] 
            Values {get { return Values_;} }

    }
}
