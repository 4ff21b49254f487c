/*
 * Runs the service inside the test process and talks to it over remoting as one client. Each
 * harness gets its own temporary root, app name, IPC channel name and object URI, and test
 * parallelization is turned off for the whole assembly. The order is: construct, optionally edit
 * Enum.xml or the preferences, Start, then Register to receive callbacks. Start invokes the
 * protected OnStart by reflection and waits for the channel. Devices, Invoke and Log read the
 * running service's private state. Callbacks are kept as text lines under a lock and polled by
 * WaitFor. Dispose stops the service and deletes the root and the settings folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using CyvoNex;
using CyvoNex.ServiceCommunicationObjects;
using HPServiceCommunicator;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvoNex.Tests
{
    /// <summary>
    /// Starts the real service (OnStart, as mono-service does) from a temporary root folder that
    /// holds the shipped Preferences.xml with a channel of its own, an Enum.xml and the shipped
    /// Products, and plays one client over the service's IPC channel.
    /// </summary>
    public class ServiceHarness : IDisposable
    {
        /// <summary>
        /// The test output folder: Products, Enum.xml, Preferences.xml and the printer pages are
        /// read from here and never written to.
        /// </summary>
        public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// One static instance shared by every harness. Each Start registers this same object, and
        /// Dispose unregisters only the service's devices, not this one.
        /// </summary>
        private static readonly FakeDevice Placeholder = new FakeDevice();
        /// <summary>
        /// A process-wide counter: each new harness takes the next n for its channel name and
        /// ObjectUri.
        /// </summary>
        private static int _count;

        public readonly string Root;
        public readonly string AppName;
        public readonly string ChannelUri;
        public readonly string ObjectUri;
        /// <summary>
        /// Null until Start. Dispose checks it before stopping the service or touching its devices.
        /// </summary>
        public CyvoNex Service;
        public InitializationMessage Im;
        public readonly ClientCallBackClass Callback = new ClientCallBackClass();
        public readonly string ClientGuid = Guid.NewGuid().ToString();
        /// <summary>
        /// Set by Register. Dispose passes it to Unregister even while it is still null, inside a
        /// try that ignores any failure.
        /// </summary>
        public string CallbackUrl;
        /// <summary>
        /// Holds one line per callback, in the exact text HasCallback compares, and is guarded by
        /// locking this list. Kicks shares that lock and keeps the whole packets.
        /// </summary>
        public readonly List<string> Callbacks = new List<string>();
        public readonly List<EventingPacket> Kicks = new List<EventingPacket>();

        /// <summary>
        /// Kept after saving, so that Preferences can change one key and rewrite the file with the
        /// earlier edits intact.
        /// </summary>
        private XmlDocument _preferences;

        public ServiceHarness(string enumXml = null)
        {
            int n = Interlocked.Increment(ref _count);
            // Fresh GUIDs keep the root path, app name and channel URI unique to this harness.
            Root = Path.Combine(Path.GetTempPath(), "cyvonex-test-root-" + Guid.NewGuid().ToString("N"));
            AppName = "CyvoNexTest" + Guid.NewGuid().ToString("N");
            ChannelUri = "cyvonextest" + Guid.NewGuid().ToString("N");
            ObjectUri = "Main" + n + ".URI";
            Directory.CreateDirectory(Path.Combine(Root, "Defaults"));
            CopyFolder(Path.Combine(BaseDir, "Products"), Path.Combine(Root, "Products"));
            // A given enumXml replaces the shipped Enum.xml text. The Defaults folder must exist
            // first, which is why it is created above.
            File.WriteAllText(Path.Combine(Root, "Defaults", "Enum.xml"), enumXml ?? File.ReadAllText(Path.Combine(BaseDir, "Defaults", "Enum.xml")));

            XmlDocument preferences = new XmlDocument();
            preferences.Load(Path.Combine(BaseDir, "Preferences.xml"));
            // Only these four keys are changed, or added if missing, in the copy written to Root.
            SetPreference(preferences, "AppName", AppName);
            SetPreference(preferences, "ChannelName", "CyvoNexTest" + n);
            SetPreference(preferences, "ChannelURI", ChannelUri);
            SetPreference(preferences, "ObjectURI", ObjectUri);
            preferences.Save(Path.Combine(Root, "Preferences.xml"));
            _preferences = preferences;

            Callback.ConfirmWithClientEvent += delegate { Record("ConfirmWithClient"); };
            Callback.ConnectionChangeEventKickEvent += delegate (string guid, ServiceCommunicator.ConnectionState state) { Record("ConnectionChange " + guid + " " + state); };
            // The packet is added to Kicks before its line is recorded, so once a test sees the
            // line, the packet is already there to read.
            Callback.EventKickEvent += delegate (EventingPacket packet) { lock (Callbacks) { Kicks.Add(packet); } Record("EventKick " + packet.DeviceGuid); };
            Callback.NotifyClientEnumerationAddEvent += delegate { Record("EnumerationAdd"); };
            Callback.NotifyClientEnumerationRemoveEvent += delegate (string[] removed) { Record("EnumerationRemove " + String.Join(",", removed)); };
            Callback.NotifyClientServiceExitingEvent += delegate { Record("ServiceExiting"); };
        }

        /// <summary>
        /// OnStart with the exe path and "true" (debug to Root\DebugOutput.log), then waits for the channel.
        /// </summary>
        public ServiceHarness Start()
        {
            // The UDP listener is process-wide; this device without addresses keeps its list from
            // emptying, which would abort its thread (and that abort races with its own close).
            UdpListener.Instance().RegisterUdpListener(Placeholder);
            // A new service object is made per Start. OnStart is protected on ServiceBase, so it
            // is reached by reflection.
            Service = new CyvoNex();
            typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Service, new object[] { new string[] { Path.Combine(Root, "CyvoNex.exe"), "true" } });
            // Polls IsPipeActivated for up to 10 s; the proxy below can be used only once the
            // channel is open.
            Assert.True(WaitFor(() => Service.IsPipeActivated), "the channel did not open");
            // Activator.GetObject only builds a proxy. Nothing goes over IPC until a method such
            // as Register or HttpGetRequest is called.
            Im = (InitializationMessage)Activator.GetObject(typeof(InitializationMessage), "ipc://" + ChannelUri + "/" + ObjectUri);
            return this;
        }

        /// <summary>
        /// Starts, registers the client, and waits until the enumeration holds count devices.
        /// </summary>
        public ServiceHarness StartAndRegister(int count = 3)
        {
            Start();
            Register();
            // count must equal the number of devices the current Enum.xml produces. On timeout,
            // the message shows the count actually reached.
            Assert.True(WaitFor(() => Devices.Count == count), "devices enumerated: " + Devices.Count);
            return this;
        }

        public void Preferences(string key, string value)
        {
            // Only the file in Root changes; this method neither restarts nor notifies the
            // service.
            SetPreference(_preferences, key, value);
            _preferences.Save(Path.Combine(Root, "Preferences.xml"));
        }

        public void Register()
        {
            // The URI carries the client GUID so each harness exposes its callback object under
            // its own name, reached through the service's channel URI. This must follow Start,
            // because Im is null before it.
            string uri = "client" + ClientGuid + ".rem";
            RemotingServices.Marshal(Callback, uri);
            CallbackUrl = "ipc://" + ChannelUri + "/" + uri;
            Im.Register(ClientGuid, CallbackUrl);
        }

        public void Stop()
        {
            // OnStop is protected as well. Dispose calls Stop only while the channel is active.
            typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Service, null);
        }

        public object Invoke(string method, params object[] args)
        {
            // Finds a private instance method by name alone: an overloaded name throws
            // AmbiguousMatchException, and a missing one gives a null method and so a
            // NullReferenceException.
            return typeof(CyvoNex).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Service, args);
        }

        public Hashtable Devices
        {
            // Returns the service's own private SyncdDevices table, not a copy, so its count
            // changes while the service enumerates.
            get { return (Hashtable)typeof(CyvoNex).GetField("SyncdDevices", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Service); }
        }

        public IHPDevice Device(string portName)
        {
            // A linear scan: the first device whose PortName matches is returned, and null if none
            // does.
            foreach (IHPDevice device in Devices.Values)
            {
                if (device.PortName == portName)
                {
                    return device;
                }
            }
            return null;
        }

        public IHPDevice ConnectedDevice(string portName)
        {
            IHPDevice device = null;
            // The lambda stores the last device found, so the device returned is the one that
            // passed the check. After 10 s the test fails.
            Assert.True(WaitFor(() => (device = Device(portName)) != null && device.IsDeviceConnected), portName + " was not discovered");
            return device;
        }

        public DeviceResponse Get(string deviceGuid, string uri, out bool success)
        {
            DeviceResponse response = null;
            success = false;
            // Wraps the remote call's ref and out pair; both the response and success come back
            // only as the service sets them.
            Im.HttpGetRequest(deviceGuid, new DeviceRequest(uri), ref response, ref success);
            return response;
        }

        public string Log
        {
            get
            {
                // Opened with FileShare.ReadWrite so the log can be read while the service may
                // still have it open for writing.
                using (FileStream log = new FileStream(Path.Combine(Root, "DebugOutput.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return new StreamReader(log).ReadToEnd();
                }
            }
        }

        public bool HasCallback(string line)
        {
            lock (Callbacks)
            {
                return Callbacks.Contains(line);
            }
        }

        public bool WaitForCallback(string line, int milliseconds = 10000)
        {
            return WaitFor(() => HasCallback(line), milliseconds);
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            // The condition is checked before the deadline, so one that is already true returns at
            // once. A false one is retried every 50 ms, about 200 times for the default 10000 ms,
            // until the time has passed.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            // Only a started service with its channel open is unregistered from and stopped. A
            // failed Unregister is ignored so that the cleanup goes on.
            if (Service != null && Service.IsPipeActivated)
            {
                try
                {
                    Im.Unregister(ClientGuid, CallbackUrl);
                }
                catch (Exception)
                {
                }
                Stop();
            }
            // Runs whenever a service object exists, even if its channel never opened.
            if (Service != null)
            {
                // The UDP listener is process-wide: a later service must not share it with these devices.
                foreach (IHPDevice device in Devices.Values)
                {
                    UdpListener.Instance().UnregisterUdpListener(device);
                }
            }
            RemotingServices.Disconnect(Callback);
            Thread.Sleep(200);
            HPDebug.DebugOutput.Configure(0, null);
            // Deletes the temporary root and everything the service wrote there, including
            // DebugOutput.log.
            Directory.Delete(Root, true);
            // The settings folder named after the unique AppName, under common application data,
            // is removed if the service made one.
            string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MellaDor", AppName);
            if (Directory.Exists(settings))
            {
                Directory.Delete(settings, true);
            }
        }

        public const string Ledm = "<Device><IPv4Addresses><IPv4Address>127.0.0.2</IPv4Address></IPv4Addresses><MACAddress>00:1B:78:00:00:02</MACAddress><DriverName>Contoso LaserJet 1000</DriverName><PortName>IP_127.0.0.2</PortName><PrinterName>LEDM</PrinterName></Device>";
        public const string Plsxml = "<Device><IPv4Addresses><IPv4Address>127.0.0.3</IPv4Address></IPv4Addresses><DriverName>Contoso LaserJet 2000</DriverName><PortName>IP_127.0.0.3</PortName><PrinterName>PLSXML</PrinterName></Device>";
        public const string Usb = "<Device><DriverName>Contoso LaserJet 3000</DriverName><PortName>USB001</PortName><PrinterName>USB</PrinterName></Device>";

        public static string EnumTree(params string[] devices)
        {
            return "<EnumerationTree>" + String.Join("", devices) + "</EnumerationTree>";
        }

        public void WriteEnum(params string[] devices)
        {
            // Overwrites Enum.xml in Root with the given entries, wrapped by EnumTree in an
            // EnumerationTree root.
            File.WriteAllText(Path.Combine(Root, "Defaults", "Enum.xml"), EnumTree(devices));
        }

        public static void WriteModel(string productsFolder, string name, string inherits, string driver)
        {
            Directory.CreateDirectory(Path.Combine(productsFolder, name));
            File.WriteAllText(Path.Combine(productsFolder, name, "DriverList.xml"),
                "<DriverList><Model name=\"" + name + "\" inherits=\"" + inherits + "\"><Driver>" + driver + "</Driver></Model></DriverList>");
        }

        private void Record(string line)
        {
            lock (Callbacks)
            {
                Callbacks.Add(line);
            }
        }

        private static void SetPreference(XmlDocument preferences, string key, string value)
        {
            // DocumentElement[key] finds the first child element with that name; a missing key is
            // appended as a new element at the end of the root.
            XmlElement element = preferences.DocumentElement[key] ?? (XmlElement)preferences.DocumentElement.AppendChild(preferences.CreateElement(key));
            element.InnerText = value;
        }

        public static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative part assumes from has no trailing separator. File.Copy does not
                // overwrite, so the target must not already hold these files.
                string target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }

    /// <summary>
    /// A device that answers with its MAC at one address only, and records each address asked.
    /// </summary>
    public class FakeDevice : IHPDevice
    {
        /// <summary>
        /// Every address MACSet was called with, in call order, including repeats and null.
        /// </summary>
        public readonly List<string> Tried = new List<string>();
        /// <summary>
        /// MACSet yields AnsweringMac only at this address.
        /// </summary>
        public string Answering;
        public string AnsweringMac;
        private string _address;
        private string _mac;

        /// <summary>
        /// Subscriptions are dropped, so this event never fires.
        /// </summary>
        public event DeviceConnectionChange DeviceConnectionChangeEvent { add { } remove { } }
        /// <summary>
        /// Members that throw mark calls that rediscovery is not expected to make; reaching one
        /// makes the test fail.
        /// </summary>
        public bool DeviceDiscovery() { throw new NotSupportedException(); }
        public string[] AddressList { get; set; }
        public string MAC { get { return _mac; } }
        /// <summary>
        /// Write-only; Address reads the value back, so a test can see where rediscovery left the
        /// device.
        /// </summary>
        public string SetAddress { set { _address = value; } }
        public string EmulationFolderLocation { get; set; }
        public string Address { get { return _address; } }
        public string DriverName { get { return null; } }
        public string HostName { get { return null; } }
        public string PortName { get { return null; } }
        public string PrinterName { get { return null; } }
        public string[] IPv6Addresses { get; set; }
        public string DeviceGUID { get { return null; } }
        public PRINTER_INFORMATION_TRANSPORT_STRUCT InternalPrinterStruct { get { return null; } }
        public string[] DeviceAddressList { get { return null; } }
        public bool IsDeviceConnected { get { return false; } }
        public bool IsRegisteredForEvents { get { return false; } }
        public bool CanReceiveKickEvents { get; set; }
        public DeviceResponse GetRequest(DeviceRequest Request) { throw new NotSupportedException(); }
        public ArrayList MultipleGetRequest(ArrayList Requests) { throw new NotSupportedException(); }
        public DeviceResponse PostRequest(DeviceRequest Request) { throw new NotSupportedException(); }
        public DeviceResponse PutRequest(DeviceRequest Request) { throw new NotSupportedException(); }
        public DeviceResponse DeleteRequest(DeviceRequest Request) { throw new NotSupportedException(); }
        public bool USBPing() { throw new NotSupportedException(); }
        public bool RegisterEventListener() { throw new NotSupportedException(); }
        public bool ProcessEvents() { throw new NotSupportedException(); }
        public bool UnregisterEventListener() { throw new NotSupportedException(); }

        public bool MACSet()
        {
            Tried.Add(_address);
            // A miss clears the MAC, so MAC never keeps an earlier address's answer.
            _mac = (_address == Answering) ? AnsweringMac : null;
            return _mac != null;
        }
    }
}
