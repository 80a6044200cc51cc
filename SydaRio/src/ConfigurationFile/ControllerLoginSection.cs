namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// A [Controller1], [Controller2], ... section: the PLC login for the controller of that
    /// number in the Controllers section.
    /// </summary>
    public class ControllerLoginSection : Section
    {
        public ControllerLoginSection(string name) : base(name) { }

        public string PlcLoginUsername
        {
            get { return GetString("PlcLoginUsername"); }
        }

        public string PlcLoginPassword
        {
            get { return GetString("PlcLoginPassword"); }
        }
    }
}
