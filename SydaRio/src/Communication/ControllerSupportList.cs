using System.Collections.Generic;
using System.Xml.Linq;

namespace SydaRio.Communication
{
    /// <summary>
    /// The controllers named in BackupRestoreDeviceList.xml files:
    /// &lt;BackupRestoreDeviceList&gt;&lt;Device OrderNumber="750-8202" SupportSdCard="true" /&gt;...
    /// keyed by the main part of the order number.
    /// </summary>
    public class ControllerSupportList
    {
        public class Entry
        {
            public string OrderNumber { get; set; }

            public bool SupportSdCard { get; set; }
        }

        public IDictionary<string, Entry> Devices { get; } = new Dictionary<string, Entry>();

        /// <summary>
        /// Merges the files; a device listed in an earlier file keeps that file's entry.
        /// </summary>
        public static ControllerSupportList CreateFromFiles(string[] paths)
        {
            var list = new ControllerSupportList();
            foreach (var path in paths)
            {
                foreach (var device in XDocument.Load(path).Root.Elements("Device"))
                {
                    var entry = new Entry
                    {
                        OrderNumber = new Data.OrderNumber((string)device.Attribute("OrderNumber")).NormalizedMain,
                        SupportSdCard = (bool?)device.Attribute("SupportSdCard") ?? false
                    };
                    if (!list.Devices.ContainsKey(entry.OrderNumber))
                    {
                        list.Devices.Add(entry.OrderNumber, entry);
                    }
                }
            }
            return list;
        }
    }
}
