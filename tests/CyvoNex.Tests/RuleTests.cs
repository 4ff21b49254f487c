using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using CyvoNex;
using CyvoNex.ServiceCommunicationObjects;
using HPServiceCommunicator;
using StandInPrinter;
using Xunit;

namespace CyvoNex.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: aging stamps, page parsing, connection types, rediscovery
    /// and the HTTP exchange with a device.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Returns the harness without calling Start, so no service runs. HPTools.Preferences is
        /// built over its root before any device is, and disposing the harness still deletes that
        /// root.
        /// </summary>
        private static ServiceHarness WithPreferences()
        {
            ServiceHarness harness = new ServiceHarness();
            new HPTools.Preferences(harness.Root, true);
            return harness;
        }

        /// <summary>
        /// The port name doubles as the printer name, and the persisted values the tests read back
        /// (AgingStamp, IPAddress) are looked up under it. A null address leaves AddressList null
        /// rather than an empty array.
        /// </summary>
        private static PRINTER_INFO Printer(string portName, string address)
        {
            PRINTER_INFO info = new PRINTER_INFO();
            info.szPortName = portName;
            info.szPrinterName = portName;
            info.AddressList = (address == null) ? null : new string[] { address };
            return info;
        }

        /// <summary>
        /// Wraps every stamp as one job event in a single packet for this device and calls the
        /// private check through reflection, so several stamps are judged together, as one arriving
        /// packet.
        /// </summary>
        private static bool IsAgingStampNew(HPLEDMDevice device, params string[] stamps)
        {
            List<EventingPacket.SubPacket> events = new List<EventingPacket.SubPacket>();
            foreach (string stamp in stamps)
            {
                events.Add(new EventingPacket.SubPacket(ServiceCommunicator.EventTypes.JobJobEvent, stamp, "/Jobs/JobList/1", "Job"));
            }
            return (bool)typeof(HPLEDMDevice).GetMethod("IsAgingStampNew", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(device, new object[] { new EventingPacket(device.DeviceGUID, events) });
        }

        [Fact]
        public void AgingStampIsNewOnlyPastTheStoredOneAndAnOlderEpochResetsIt()
        {
            using (WithPreferences())
            {
                HPLEDMDevice device = new HPLEDMDevice(Printer("IP_127.0.0.9", "127.0.0.9"), "127.0.0.1", null, new Hashtable());
                // The assertions pin the rule. 3-5 is new the first time, and after that neither
                // 3-5 nor the lower 3-4 is new. A packet with 3-4 and 3-6 counts as new and stores
                // 3-6, its highest stamp. A higher first part (4-1) is new, and so is a lower one
                // (2-9), which then replaces the stored stamp.
                Assert.True(IsAgingStampNew(device, "3-5"));
                Assert.False(IsAgingStampNew(device, "3-5"));
                Assert.False(IsAgingStampNew(device, "3-4"));
                Assert.True(IsAgingStampNew(device, "3-4", "3-6"));
                Assert.Equal("3-6", AppUtilities.GetPersistedValue("IP_127.0.0.9", "AgingStamp"));
                Assert.True(IsAgingStampNew(device, "4-1"));
                Assert.True(IsAgingStampNew(device, "2-9"));
                Assert.Equal("2-9", AppUtilities.GetPersistedValue("IP_127.0.0.9", "AgingStamp"));
            }
        }

        [Fact]
        public void LedmDeviceReadsProductPageAndEveryAddressInOrder()
        {
            Printer printer = ServiceJobTests.StartPrinter("127.0.0.2", 8080, "ledm");
            try
            {
                using (WithPreferences())
                {
                    string page = File.ReadAllText(Path.Combine(ServiceHarness.BaseDir, "pages", "ledm", "DevMgmt", "IOConfigDyn.xml"));
                    int end = page.IndexOf("</dd2:IPVersionConfig>");
                    printer.SetPage("/DevMgmt/IOConfigDyn.xml", Encoding.UTF8.GetBytes(page.Insert(end, "<dd2:IPConfig><dd:IPAddress>127.0.0.12</dd:IPAddress></dd2:IPConfig>")));
                    HPLEDMDevice device = new HPLEDMDevice(Printer("IP_127.0.0.2", "127.0.0.2"), "127.0.0.1", null, new Hashtable());
                    Assert.True(device.DeviceDiscovery());
                    Assert.Equal("Contoso LaserJet 1000", device.InternalPrinterStruct.ModelName);
                    Assert.Equal("CNX1000002", device.InternalPrinterStruct.SerialNumber);
                    Assert.Equal("2026-08-01", device.InternalPrinterStruct.Version);
                    Assert.Equal("001B78000002", device.MAC);
                    Assert.Equal(new string[] { "127.0.0.2", "127.0.0.12" }, device.DeviceAddressList);

                    string product = File.ReadAllText(Path.Combine(ServiceHarness.BaseDir, "pages", "ledm", "DevMgmt", "ProductConfigDyn.xml"));
                    // The same printer keeps serving the earlier edit. Renaming every occurrence
                    // of SerialNumber makes the serial unreadable: discovery then returns false,
                    // but the model name from the same page is still read and the serial stays
                    // null.
                    printer.SetPage("/DevMgmt/ProductConfigDyn.xml", Encoding.UTF8.GetBytes(product.Replace("SerialNumber", "Other")));
                    HPLEDMDevice partial = new HPLEDMDevice(Printer("IP_127.0.0.2", "127.0.0.2"), "127.0.0.1", null, new Hashtable());
                    Assert.False(partial.DeviceDiscovery());
                    Assert.Equal("Contoso LaserJet 1000", partial.InternalPrinterStruct.ModelName);
                    Assert.Null(partial.InternalPrinterStruct.SerialNumber);
                }
            }
            finally
            {
                printer.Stop();
            }
        }

        [Fact]
        public void PlsxmlDeviceReadsProductPageIPv4FirstAndAlerts()
        {
            Printer printer = ServiceJobTests.StartPrinter("127.0.0.3", 80, "plsxml");
            try
            {
                using (WithPreferences())
                {
                    string page = File.ReadAllText(Path.Combine(ServiceHarness.BaseDir, "pages", "plsxml", "hp", "device", "product_information.xml"));
                    int end = page.LastIndexOf("</");
                    // The IPv6 element goes in before the page's last closing tag, so the device
                    // lists it after the IPv4 address.
                    printer.SetPage("/hp/device/product_information.xml", Encoding.UTF8.GetBytes(page.Insert(end, "<IPv6Address>fe80::3</IPv6Address>")));
                    HPPLSXMLDevice device = new HPPLSXMLDevice(Printer("IP_127.0.0.3", "127.0.0.3"), "127.0.0.1", null);
                    Assert.True(device.DeviceDiscovery());
                    Assert.Equal("Contoso LaserJet 2000", device.InternalPrinterStruct.ModelName);
                    Assert.Equal("CNX2000003", device.InternalPrinterStruct.SerialNumber);
                    Assert.Equal("20260801", device.InternalPrinterStruct.Version);
                    Assert.Equal("001B78000003", device.MAC);
                    Assert.Equal(new string[] { "127.0.0.3", "fe80::3" }, device.DeviceAddressList);

                    // The shipped pages give false here. Once alerts.xml holds a status code, the
                    // next ProcessEvents call returns true.
                    Assert.False(device.ProcessEvents());
                    printer.SetPage("/hp/device/alerts.xml", Encoding.UTF8.GetBytes("<Alerts><Status><Code>10001</Code></Status></Alerts>"));
                    Assert.True(device.ProcessEvents());
                }
            }
            finally
            {
                printer.Stop();
            }
        }

        [Fact]
        public void ConnectionTypeComesFromThePortName()
        {
            using (WithPreferences())
            {
                // Devices are built with no address, so the connection type can come only from the
                // port name; lowercase usb002 still counts as USB.
                Func<string, HPLEDMDevice> create = port => new HPLEDMDevice(Printer(port, null), "127.0.0.1", null, new Hashtable());
                // _connection is private on HPDevice and is read by reflection, so renaming it
                // breaks this test at run time, not at compile time.
                FieldInfo connection = typeof(HPDevice).GetField("_connection", BindingFlags.Instance | BindingFlags.NonPublic);
                HPLEDMDevice usb = create("usb002");
                Assert.Equal(ConnectionType.USB, connection.GetValue(usb));
                Assert.False(usb.InternalPrinterStruct.IsNetworked);
                Assert.Equal(ConnectionType.WSD, connection.GetValue(create("WSD-1234")));
                Assert.Equal(ConnectionType.FILE, connection.GetValue(create("FILE:")));
                HPLEDMDevice network = create("IP_127.0.0.9");
                Assert.Equal(ConnectionType.NETWORK, connection.GetValue(network));
                Assert.True(network.InternalPrinterStruct.IsNetworked);
            }
        }

        [Fact]
        public void RediscoveryTriesCurrentAddressThenListThenIPv6AndMatchesTheMac()
        {
            using (WithPreferences())
            {
                FakeDevice device = new FakeDevice { SetAddress = "127.0.0.2", Answering = "127.0.0.5", AnsweringMac = "00:1b:78:00:00:05" };
                DiscoverDevice discover = new DiscoverDevice(device, ConnectionType.NETWORK, "IP_127.0.0.2", new string[] { "", "127.0.0.2", "127.0.0.4", "127.0.0.5", "127.0.0.6" }, "001B78000005");
                Assert.True(discover.Discover());
                Assert.Equal(new string[] { "127.0.0.2", "127.0.0.4", "127.0.0.5" }, device.Tried);
                Assert.Equal("127.0.0.5", device.Address);
                // The found address is persisted under the port name given to DiscoverDevice.
                Assert.Equal("127.0.0.5", AppUtilities.GetPersistedValue("IP_127.0.0.2", "IPAddress"));

                FakeDevice other = new FakeDevice { SetAddress = "127.0.0.2", Answering = "127.0.0.4", AnsweringMac = "001B78000099", IPv6Addresses = new string[] { "fe80::4" } };
                Assert.False(new DiscoverDevice(other, ConnectionType.NETWORK, "IP_127.0.0.8", new string[] { "127.0.0.4" }, "001B78000005").Discover());
                Assert.Equal(new string[] { "127.0.0.2", "127.0.0.4", "fe80::4" }, other.Tried);
                Assert.Equal("127.0.0.2", other.Address);

                // A FILE connection succeeds with neither an address list nor a MAC to match.
                Assert.True(new DiscoverDevice(new FakeDevice(), ConnectionType.FILE, "FILE:", null, null).Discover());
            }
        }
    }
}
