/*
 * Stores the PLC commands to run before and after the transfer as numbers, and reads them back
 * from either numbers or names.
 */
using System;
using System.Globalization;
using PlcHandlerNet;

namespace SydaRio.ConfigurationFile
{
    public partial class LimitationsSection
    {
        public PlcCommand CommandPrev
        {
            get { return GetCommand("CommandPrev"); }
            set { SetCommand("CommandPrev", value); }
        }

        public PlcCommand CommandPost
        {
            get { return GetCommand("CommandPost"); }
            set { SetCommand("CommandPost", value); }
        }

        private PlcCommand GetCommand(string name)
        {
            PlcCommand command;
            // Enum.TryParse ignores case and takes a number, a name or comma-separated names.
            // Anything else, including a missing entry, gives the enum's zero value.
            return Enum.TryParse(GetString(name), true, out command) ? command : default(PlcCommand);
        }

        private void SetCommand(string name, PlcCommand value)
        {
            // Written as the underlying number, so a value the file held as names is stored as its
            // number once it is set.
            SetString(name, Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture));
        }
    }
}
