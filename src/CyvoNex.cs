using System;
using System.ServiceProcess;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using HPDebug;
using HPServiceCommunicator;
using CyvoNex.ServiceCommunicationObjects;
using System.IO;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;

namespace CyvoNex
{
    /// <summary>
    /// Main Service Class for the Windows Service.  It is the main point of
    /// control for the service
    /// </summary>
    public class CyvoNex : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Members are matched by name, ignoring case, against a model's inherits text in
        /// UpdateDevicesList. Renaming one changes which models map to it. LEDM is zero, so it is
        /// also the enum's default value.
        /// </summary>
        [Flags]
        public enum DeviceType
        {
            LEDM = 0,
            PLSXML = 1,
            THIRDPARTY1 = 2
        }

        /// <summary>
        /// UpdateDevicesList ORs Add and Remove together. The value 3 means both happened and is
        /// handled by the third branch in DeviceEnumeration.
        /// </summary>
        [Flags]
        private enum PrinterEnumValues
        {
            PrinterEnumEventUnchanged = 0x00,
            PrinterEnumEventAdd = 0x01,
            PrinterEnumEventRemove = 0x02
        }
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// Set only by OpenUpRegistrationPipe and CloseRegistrationPipe. OnStop sends client
        /// notices and closes the channel only while it is true.
        /// </summary>
        private bool _pipeStarted;																	// boolean for open/closed pipe
        private String _channelName;                                                                // holds the uniform channel name
        /// <summary>
        /// Proxy to the published singleton. The service's handlers are attached to its events.
        /// </summary>
        private ServiceCommunicationObjects.InitializationMessage _im = null;                       // singleton message

        /// <summary>
        /// Maps client GUID to ClientInfo. Loops over it are wrapped in lock(SyncdClients) by the
        /// methods that walk it.
        /// </summary>
        private volatile Hashtable SyncdClients;													// Clients trackers which register with the service
        /// <summary>
        /// Maps DeviceGUID to IHPDevice. It is filled and pruned only in UpdateDevicesList.
        /// </summary>
        private volatile Hashtable SyncdDevices;													// Devices the service aware of

        /// <summary>
        /// Writers on the device lock are enumeration, the discovery and event ticks, and event
        /// unregistration. Client requests and event registration take it as readers.
        /// </summary>
        private ReaderWriterLock _deviceRWL = null;                                                 // Enhanced Lock with ReaderWriter support
        private ReaderWriterLock _clientRWL = null;                                                 // Enhanced Lock for Client Lists

        /// <summary>
        /// Both waits are set in InitializeReaderWriterLocks.
        /// </summary>
        private TimeSpan _readerTimeOut;                                                            // time period we wait to acquire a reader lock
        private TimeSpan _writerTimeOut;                                                            // time period we wait to acquire a writer loc

        private String _productsDirectory;                             // Directory path for the devices
        private String _legacyProductsDirectory;                       // Directory path for the legacy devices
        private String _defaultsDirectory;                             // Directory path for the Enumeration XML file 

        private System.Threading.Timer _deviceEnumerationTimer;
        /// <summary>
        /// Enumeration, discovery and event intervals are in milliseconds and are set in the
        /// matching Begin methods.
        /// </summary>
        private Int32 _deviceEnumerationIntervalTime;									// the device enumeration timer (used to reffresh list of system devices)

        private System.Threading.Timer _deviceDiscoveryTimer;
        private Int32 _deviceDiscoveryIntervalTime;										// the device discovery timer (used to discover connectivety for connected/nonconnected device)

        private System.Threading.Timer _deviceEventTimer;
        private Int32 _deviceEventIntervalTime;										    // the device event timer (used to notify devices that event information is available)

        private String _hostName;                                                       // Name of current machine
        private String _hostIPAddress;                                                  // IP address of current machine
        /// <summary>
        /// When true, printers come from Enum.xml in the defaults directory and the legacy registry
        /// lookup is skipped.
        /// </summary>
        private Boolean _enumFromFile;                                                          // boolean for where we get our enumerated list of printers

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Basic initializer for the service object itself
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // We will accept power events
            // 
            this.CanHandlePowerEvent = true;

            //
            //  we will handle session changes  
            //
            this.CanHandleSessionChangeEvent = true;

            // 
            // We will accept system shutdown
            // 
            this.CanShutdown = true;

            // 
            // We will accept pause and continue
            // 
            this.CanPauseAndContinue = true;

            // 
            // We need a service name
            // 
            this.ServiceName = "CyvoNex";
        }

        /// <summary>
        /// This is the Service serviceclass constructor
        /// </summary>
        public CyvoNex()
        {
            // Inits all the members, and creates the actual object
            this.InitializeComponent();
            // Do all the Initializing Done from OnStart
        }

        /// <summary>
        /// Entrycode to hook all unhandled behaviors
        /// </summary>
        private void RegisterForUnhandledAppDomainExceptions()
        {
            // The handler only logs. It does not keep the process from ending after an unhandled
            // exception.
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }


        /// <summary>
        /// the handler to log an unhandled exception
        /// </summary>
        /// <param name="sender">irrelevant</param>
        /// <param name="ue">object packaged with the exception</param>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs ue)
        {
            Exception e = (Exception)ue.ExceptionObject;
            DebugOutput.WriteLine("Service: CurrentDomain_UnhandledException(): Exiting Service: {0}, Stack Trace: {1}", 3, e.Message, e.StackTrace);
        }

        /// <summary>
        /// Initialize the ReaderWriter Locks
        /// </summary>
        private void InitializeReaderWriterLocks()
        {

            _deviceRWL = new ReaderWriterLock();
            _clientRWL = new ReaderWriterLock();

            // TimeSpan(days, hours, minutes, seconds), so the reader wait is 1 min 4 s (64 s) and
            // the writer wait below is 1 min 6 s (66 s). A wait that runs out throws
            // ApplicationException. Every caller catches it, logs it, and skips its work.
            _readerTimeOut = new TimeSpan(0, 0, 1, 4);
            _writerTimeOut = new TimeSpan(0, 0, 1, 6);
        }

        /// <summary>
        /// Set Preferences with the exe path as the base
        /// </summary>
        private void SetApplicationPreferences(string[] args)
        {

            // Start parameters from OnStart are used when given. Otherwise the process command
            // line is used, where element 0 is the executable path. Element 0 is always treated as
            // a path whose directory becomes the root. Only counts 1, 2 and 5 create a Preferences
            // object; 3, 4 or more than 5 arguments create none. Example: "svc.exe true" sets the
            // root to the directory of svc.exe with debugToFile true.
            string[] commandLineArgs;

            // If the arguments passed in are null or the length is zero, then we need to get the arguments from the 
            // environment.
            if (args == null || args.Length == 0)
            {
                commandLineArgs = Environment.GetCommandLineArgs();
            }
            else
            {
                commandLineArgs = args;
            }
            // Take appropriate action depending on the number of arguements.
            switch (commandLineArgs.Length)
            {
                case 1: new HPTools.Preferences(Path.GetDirectoryName(commandLineArgs[0])); break;
                case 2: string rootDir2 = Path.GetDirectoryName(commandLineArgs[0]);
                    // Boolean.Parse accepts only True or False, in any case and with surrounding
                    // blanks. Anything else throws FormatException out of OnStart.
                    bool debugToFile = Boolean.Parse(commandLineArgs[1]);
                    new HPTools.Preferences(rootDir2, debugToFile);
                    break;
                case 5: string rootDir = Path.GetDirectoryName(commandLineArgs[0]);
                    bool debugToFile2 = Boolean.Parse(commandLineArgs[1]);
                    string debugTypes = commandLineArgs[2];
                    string debugLevel = commandLineArgs[3];
                    string debugClasses = commandLineArgs[4];
                    new HPTools.Preferences(rootDir, debugToFile2, debugTypes, debugLevel, debugClasses);
                    break;
            }

            // Add additional startup parameters from preferences.
            _channelName = (String)HPTools.Preferences.GetValue("ChannelName");
            // Unboxing requires the preference to exist as a Boolean. A missing value throws here
            // instead of reading as false.
            _enumFromFile = (Boolean)HPTools.Preferences.GetValue("EnumerateFromFile");
            _defaultsDirectory = (String)HPTools.Preferences.GetValue("DefaultsDirectory");
            _productsDirectory = (String)HPTools.Preferences.GetValue("ProductsDirectory");
        }

        /// <summary>
        /// Obtain Host information of the current machine
        /// </summary>
        private void SetHostIPInformation()
        {

            // Keeps the first address whose text has no colon, which is the first IPv4 address,
            // since IPv6 text always contains colons. When there is none, _hostIPAddress stays the
            // empty string. Exceptions from the DNS calls propagate to OnStart.
            _hostName = String.Empty;
            _hostIPAddress = String.Empty;
            IPAddress[] ipaddresses;

            // this method call is requried, but will be used in the future
            String strHostName = Dns.GetHostName();

            // Find host by name
            IPHostEntry iphostentry = Dns.GetHostEntry(strHostName);

            _hostName = iphostentry.HostName;
            ipaddresses = iphostentry.AddressList;

            // Enumerate IP addresses, find IPv4 addr
            for (int index = 0; index < ipaddresses.Length; index++)
            {
                if (!ipaddresses[index].ToString().Contains(":"))
                {
                    _hostIPAddress = ipaddresses[index].ToString();
                    break;
                }
            }

            DebugOutput.WriteLine("CyvoNex.SetHostIPInformation() found host IP address of: {0}", 3, _hostIPAddress);
        }

        /// <summary>
        /// Output our debug enviroment
        /// </summary>
        private void OutputStartupDebugInfo()
        {
            // Get the debug information out of the preferences and push out for consumption 
            String[] debugTypes = (String[])HPTools.Preferences.GetValue("DebugTypes");
            String[] debugClasses = (String[])HPTools.Preferences.GetValue("DebugClasses");
            int debugLevel = (Int32)HPTools.Preferences.GetValue("DebugLevel");

            // Indexing element 0 assumes both array preferences hold at least one entry.
            DebugOutput.WriteLine("Value from Pref: DebugTypes - " + debugTypes[0], 4);
            DebugOutput.WriteLine("Value from Pref: DebugLevel - " + debugLevel, 4);
            DebugOutput.WriteLine("Value from Pref: DebugClasses - " + debugClasses[0], 4);
            DebugOutput.WriteLine("Value from Pref: RootDirectory - " + (String)HPTools.Preferences.GetValue("RootDirectory"), 4);
            DebugOutput.WriteLine("Value from Pref: DefaultsDirectory - " + (String)HPTools.Preferences.GetValue("DefaultsDirectory"), 4);
            DebugOutput.WriteLine("Value from Pref: ProductsDirectory - " + (String)HPTools.Preferences.GetValue("ProductsDirectory"), 4);
            DebugOutput.WriteLine("Value from Pref: EnumerateFromFile - " + _enumFromFile, 4);
            DebugOutput.WriteLine("Value from Pref: AppName - " + (String)HPTools.Preferences.GetValue("AppName"), 4);
        }

        /// <summary>
        /// Parse registry information 
        /// </summary>
        private void ObtainLegacyKeyInformation()
        {
            // Get the registry key for the Legacy Devices (finds the legacy directory)
            if (!_enumFromFile)
            {
                // The registry is read only when enumerating from the system. When enumerating
                // from file, _legacyProductsDirectory stays null and no legacy models are loaded.
                // The WOW6432Node path is tried first and the native path second. A caught
                // exception leaves installFolder null, so the next path is still tried.
                string installFolder = null;

                // First try the 32-bit registry view on a 64-bit system
                try
                {
                    installFolder =
                        (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\MellaDor\\ToolBoxFX\\{02091F2D-091D-4809-B881-64E2E642060E}",
                            "InstallFolder", null);
                }
                catch (System.Security.SecurityException se)
                {
                    DebugOutput.WriteLine(se.Message, 3);
                }
                catch (System.IO.IOException ex)
                {
                    DebugOutput.WriteLine(ex.Message, 3);
                }
                catch (ArgumentException ae)
                {
                    DebugOutput.WriteLine(ae.Message, 3);
                }

                // Registry.GetValue gives null when the key is absent, and installFolder is also
                // null after a caught exception. Either way the native path is tried.
                if (installFolder == null)
                {
                    try
                    {
                        installFolder =
                            (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\MellaDor\\ToolBoxFX\\{02091F2D-091D-4809-B881-64E2E642060E}",
                                "InstallFolder", null);
                    }
                    catch (System.Security.SecurityException se)
                    {
                        DebugOutput.WriteLine(se.Message, 3);
                    }
                    catch (System.IO.IOException ex)
                    {
                        DebugOutput.WriteLine(ex.Message, 3);
                    }
                    catch (ArgumentException ae)
                    {
                        DebugOutput.WriteLine(ae.Message, 3);
                    }
                }

                if (installFolder != null)
                {
                    // No separator is inserted, so InstallFolder must end with a backslash.
                    // Example: "C:\Tool\" becomes "C:\Tool\products".
                    _legacyProductsDirectory = installFolder + "products";

                    DebugOutput.WriteLine("Service: Constructor - Retreived the Legacy Registry Key it is: " + _legacyProductsDirectory, 3);

                }
                else
                {
                    DebugOutput.WriteLine("Service: Constructor - No Legacy Key detected. No legacy support this session", 3);
                    // A null legacy directory makes UpdateDevicesList skip the legacy model lookup
                    // entirely.
                    _legacyProductsDirectory = null;
                }
            }
        }

        /// <summary>
        /// Creates the Syncd lists for devices and clients
        /// </summary>
        private void CreateClientDeviceTables()
        {

            // Must run before the timers and the pipe start, since all of them read these tables.
            SyncdClients = Hashtable.Synchronized(new Hashtable());
            SyncdDevices = Hashtable.Synchronized(new Hashtable());
        }

        /// <summary>
        /// Starts the device enumeration by calling the thread procedure
        /// and then setting up a timer
        /// </summary>
        private void BeginDeviceEnumeration()
        {
            // Start the printer enumeration on the pool thread once
            DebugOutput.WriteLine("Service: Constructor - Calling DeviceDiscovery Thread", 3);
            // The first pass is queued at once. The timer below first fires after 30000 ms (30 s),
            // and then every 30 s.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(DoDeviceEnumeration));

            DebugOutput.WriteLine("Service: Constructor - Calling Device Enumeration Timer Thread", 3);
            // Interval in milliseconds, used for both the first delay and the repeat period.
            _deviceEnumerationIntervalTime = 30000;
            _deviceEnumerationTimer = new System.Threading.Timer(DeviceEnumerationTimer_Tick, null, _deviceEnumerationIntervalTime, _deviceEnumerationIntervalTime);
        }

        /// <summary>
        /// Start the Device Discovery method and write statement to DebugOutput
        /// </summary>
        private void BeginDeviceDiscovery()
        {
            // Start the device discovery timer
            DebugOutput.WriteLine("Service: Constructor - Calling DeviceDiscovery Timer Thread", 3);

            _deviceDiscoveryIntervalTime = 60000;
            _deviceDiscoveryTimer = new System.Threading.Timer(DeviceDiscoveryTimer_Tick, null, 600, _deviceDiscoveryIntervalTime);
        }

        /// <summary>
        /// Start the Event Timer and write statement out to the debugOutput
        /// </summary>
        private void BeginEventTimer()
        {
            DebugOutput.WriteLine("Service: Constructor - Calling Device Event Time Thread", 3);

            _deviceEventIntervalTime = 10000;
            _deviceEventTimer = new System.Threading.Timer(DeviceEventTimer_Tick, null, 600, _deviceEventIntervalTime);
        }

        /// <summary>
        /// Activates the client channel
        /// </summary>
        private void ActivateClientPipe()
        {
            // let's activate the channel and set up calling
            DebugOutput.WriteLine("OnStart: Calling PipeActivation Thread", 3);
            // The channel is opened on a pool thread, so OnStart returns before it is up.
            // IsPipeActivated reads false until then.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(DoPipeActivation));
        }

        #region Device Callback Method

        /// <summary>
        /// Queues a fresh enumeration but does not wait for it, so the count checked below reflects
        /// the table as earlier passes left it. Once a pass has left the table empty, the service
        /// stops itself. OnStop checks each timer for null and clears _pipeStarted through
        /// CloseRegistrationPipe, so a second run of OnStop skips the work already done.
        /// </summary>
        private void DeviceEnumerationTimer_Tick(object stateInfo)
        {
            DebugOutput.WriteLine("Service: DeviceEnumerationTimer_Tick - Entering", 3);

            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(DoDeviceEnumeration));

            if (SyncdDevices.Count == 0)
            {
                DebugOutput.WriteLine("Service: DeviceEnumerationTimer_Tick - No devices found, stopping the service...", 3);
                OnStop();
                Stop();
            }

            DebugOutput.WriteLine("Service: DeviceEnumerationTimer_Tick - Exiting", 3);
        }

        /// <summary>
        /// Called when _deviceEnumerationTimer fires the _deviceEnumerationTimerTickDelegate.
        /// Calls DeviceEnumeration to update the devices in _syncdDevices
        /// </summary>
        private void DoDeviceEnumeration(object stateInfo)
        {
            DebugOutput.WriteLine("Service:DoDeviceEnumeration: Starting method.", 3);
            // Can be queued at the same time by the initial start, the timer, and client-forced
            // enumeration. The writer lock in DeviceEnumeration makes those passes run one at a
            // time.
            DeviceEnumeration();
            AppUtilities.RefreshMemory();
            DebugOutput.WriteLine("Service:DoDeviceEnumeration: Leaving method.", 3);
        }

        /// <summary>
        /// Used to enumerate the devices in _syncdDevices
        /// </summary>
        private Boolean DeviceEnumeration()
        {
            // Returns true only when an add or remove notice was queued. A lock timeout or any
            // other exception is logged and gives false, with the device table left as the failed
            // pass left it.
            DebugOutput.WriteLine("Entering DeviceEnumeration method in Service.", 3);
            Boolean enumerationEventTriggered = false;

            try
            {
                _deviceRWL.AcquireWriterLock(_writerTimeOut);

                try
                {

                    List<string> guidsRemoved = new List<string>();

                    PrinterEnumValues eventType = UpdateDevicesList(ref guidsRemoved);

                    DebugOutput.WriteLine("Service: DeviceEnumeration - Number of Guids in removed list: {0}", 3, guidsRemoved.Count);

                    // The checks compare for equality, so the combined value 3 falls through to
                    // the third branch only. Unchanged (0) triggers no notice and leaves the
                    // return value false.
                    if (eventType == PrinterEnumValues.PrinterEnumEventAdd)
                    {
                        DebugOutput.WriteLine("Service: DeviceEnumeration - Successful in getting list of printers, Addition", 3);

                        // Notify clients via another thread
                        System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(NotifyClientsofAddition));
                        enumerationEventTriggered = true;
                    }
                    else if (eventType == PrinterEnumValues.PrinterEnumEventRemove)
                    {
                        DebugOutput.WriteLine("Service: DeviceEnumeration - Successful in getting list of printers, Removal", 3);

                        // The removed GUIDs go out as a string array, which NotifyClientsofRemoval
                        // casts back from its state object. The notices run on pool threads and
                        // may start after the writer lock is released.
                        System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(NotifyClientsofRemoval), guidsRemoved.ToArray());
                        enumerationEventTriggered = true;
                    }
                    else if (eventType == (PrinterEnumValues.PrinterEnumEventAdd | PrinterEnumValues.PrinterEnumEventRemove))
                    {
                        DebugOutput.WriteLine("Service: DeviceEnumeration - Successful in getting list of printers, Addition and Removal", 3);

                        System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(NotifyClientsofAddition));
                        System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(NotifyClientsofRemoval), guidsRemoved.ToArray());
                        enumerationEventTriggered = true;
                    }

                }
                finally
                {
                    if (_deviceRWL.IsWriterLockHeld)
                        _deviceRWL.ReleaseWriterLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service: DeviceEnumeration - Device writer lock timed out.", 3);
            }
            catch (Exception ex)
            {
                DebugOutput.WriteLine("Service: DeviceEnumeration - FATAL ERROR. POSSIBLE INVALID DEVICE LIST! :: {0}", 3, ex.Message);
            }

            DebugOutput.WriteLine("Exiting DeviceEnumeration method in Service.", 3);

            return enumerationEventTriggered;
        }

        /// <summary>
        /// Creates the device object that matches the given device type
        /// </summary>
        private IHPDevice CreateHPDevice(PRINTER_INFO PI, DeviceType deviceType, String IPAddressOfHost, String emulate)
        {
            // Maps the type to a device class. A value no case handles gives null. Only the LEDM
            // and THIRDPARTY1 classes receive the client table. A constructor exception is logged
            // and gives null, so the printer is tried again on the next pass.
            DebugOutput.WriteLine("SERVICE: CreateHPDevice :: Entering Method.", 3);
            IHPDevice device = null;

            try
            {
                switch (deviceType)
                {
                    case DeviceType.LEDM:
                        device = new HPLEDMDevice(PI, IPAddressOfHost, emulate, SyncdClients);
                        break;
                    case DeviceType.PLSXML:
                        device = new HPPLSXMLDevice(PI, IPAddressOfHost, emulate);
                        break;
                    case DeviceType.THIRDPARTY1:
                        device = new HPMarvelLEDMDevice(PI, IPAddressOfHost, emulate, SyncdClients);
                        break;
                }

                if (device != null)
                {
                    if (device.AddressList != null)
                    {
                        foreach (string address in device.AddressList)
                        {
                            DebugOutput.WriteLine("INFO_FROM_DEVICEOBJ:  IPAddress- " + address, 3);
                        }
                    }

                    if (device.IPv6Addresses != null)
                    {
                        foreach (string address in device.IPv6Addresses)
                        {
                            DebugOutput.WriteLine("INFO_FROM_DEVICEOBJ:  IPV6addresses- " + address, 3);
                        }
                    }

                    DebugOutput.WriteLine("INFO_FROM_DEVICEOBJ:  MacAddresses- " + device.MAC, 3);
                    DebugOutput.WriteLine("INFO_FROM_DEVICEOBJ:  DriverName- " + device.DriverName, 3);
                    DebugOutput.WriteLine("INFO_FROM_DEVICEOBJ:  HostName- " + device.HostName, 3);
                    DebugOutput.WriteLine("INFO_FROM_DEVICEOBJ:  PortName- " + device.PortName, 3);
                    DebugOutput.WriteLine("INFO_FROM_DEVICEOBJ:  PrinterName- " + device.PrinterName, 3);
                }

                DebugOutput.WriteLine("SERVICE: CreateHPDevice :: Exiting Method.", 3);
            }
            catch (Exception e)
            {
                DebugOutput.WriteLine("SERVICE: CreateHPDevice, could not create device object, exception: {0}", 3, e.Message);
                device = null;
            }

            return device;
        }

        /// <summary>
        /// Adds a device to the device tracking list
        /// </summary>
        private bool AddDeviceToDeviceList(string GUID, IHPDevice Device)
        {
            // Hashtable.Add throws on a duplicate or null GUID. The exception is logged and the
            // result is false, and an existing entry is kept.
            bool returnValue = false;

            try
            {
                SyncdDevices.Add(GUID, Device);
                returnValue = true;
            }
            catch (Exception e)
            {
                DebugOutput.WriteLine("CyvoNex.AddDeviceToDeviceList(): exception adding device: {0}, {1}", 1, e.GetType().ToString(), e.Message);
            }

            return returnValue;
        }

        /// <summary>
        /// Locate and start the emulation files if present
        /// </summary>
        private String LocateEmulationFiles(String basePath)
        {
            DebugOutput.WriteLine("Service LocateEmulationFiles Entering", 3);

            // Find the base path 
            DebugOutput.WriteLine("Service: LocateEmulationFiles - path:{0}", 3, basePath);
            // Returns basePath plus "\hp" only when both directories exist, otherwise null.
            // Example: "C:\P\ModelA" gives "C:\P\ModelA\hp".
            DirectoryInfo baseDI = new DirectoryInfo(basePath);

            String emulationPath = null;

            if (baseDI.Exists)
            {
                DebugOutput.WriteLine("Service: LocateEmulationFiles - The Path is found to exist!", 3);

                // Look for the hp subdirectory 
                String hpSearchDir = basePath + @"\hp";
                DirectoryInfo hpDirInfo = new DirectoryInfo(hpSearchDir);

                if (hpDirInfo.Exists)
                {
                    DebugOutput.WriteLine("Service: LocateEmulationFiles - The IXVEVO Directory exists here: {0}", 3, hpSearchDir);
                    emulationPath = hpSearchDir;
                }
                else
                {
                    DebugOutput.WriteLine("Service: LocateEmulationFiles - There is no IXVEVO Directory for this product", 3);
                }
            }

            DebugOutput.WriteLine("Service LocateEmulationFiles Exiting", 3);

            return emulationPath;
        }

        /// <summary>
        /// Used to update the list of devices in _syncdDevices
        /// </summary>
        private PrinterEnumValues UpdateDevicesList(ref List<string> RemovedGuids)
        {
            // Runs under the device writer lock taken in DeviceEnumeration and adds and removes
            // table entries directly. A printer already tracked (matched by port name) is kept as
            // is. A new printer is matched by driver name against the main models, then the legacy
            // models. Any tracked device whose port is no longer listed is removed. Example: ports
            // USB001 and USB002 are tracked, and the system reports USB001 plus USB003 with a
            // driver no model knows. USB001 is kept, USB003 is skipped, and USB002 is removed, so
            // the result is PrinterEnumEventRemove. A non-null but empty printer list also removes
            // every tracked device, through the comparison loop below.
            DebugOutput.WriteLine("Entering UpdateDevicesList method in Service.", 3);
            PrinterEnumValues returnValue = PrinterEnumValues.PrinterEnumEventUnchanged;

            PRINTER_INFO[] Printers = null;

            if (_enumFromFile)
            {
                DebugOutput.WriteLine("Service: UpdateDevicesList -  We are enumerating from File.", 3);
                // Example: defaults directory "C:\Defaults" gives "C:\Defaults\Enum.xml".
                String path = _defaultsDirectory + Path.DirectorySeparatorChar + "Enum.xml";
                DebugOutput.WriteLine("Service: UpdateDevicesList -  Path is: " + path, 3);
                EnumLoader el = new EnumLoader(path);
                DebugOutput.WriteLine("Service: UpdateDevicesList -  After EnumLoader.", 3);

                Printers = el.ServiceEnumeration;
            }
            else
            {
                Printers = PrinterEnumeration.PrinterList;
            }

            DebugOutput.WriteLine("Service: UpdateDevicesList -  Ok TempListOfPrinters is OK.", 3);

            // Declare locals
            ArrayList ListOfPrinters = new ArrayList();
            ArrayList GuidsToRemove = new ArrayList();

            //Check for Null object convention and ok statement
            if (Printers != null)
            {
                DebugOutput.WriteLine("Service: UpdateDevicesList - System returned a list of Printers", 3);

                // First we need to get a list of Legacy devices (if any)
                // First build the current product directory

                ModelFinder ModelsOfProducts;
                ModelFinder LegacyModelsOfProducts = null;

                // Get the Models for the main directory
                ModelsOfProducts = new ModelFinder();
                // New model finders are built on every pass, so changes under the products
                // directories are picked up on the next enumeration.
                ModelsOfProducts.LoadModels(_productsDirectory);
                DebugOutput.WriteLine("Service: UpdateDevicesList - Main Model List OK", 3);

                // Get the Models for the legacy drive
                if (_legacyProductsDirectory != null)
                {
                    LegacyModelsOfProducts = new ModelFinder();
                    LegacyModelsOfProducts.LoadModels(_legacyProductsDirectory);
                    DebugOutput.WriteLine("Service: UpdateDevicesList - LegacyModelList OK", 3);
                }

                DebugOutput.WriteLine("Service: UpdateDevicesList - All ModelLists OK", 3);


                // Iterate over all of the printers detected on the system and find out if they are a viable printer
                foreach (PRINTER_INFO printer in Printers)
                {
                    // Known devices are matched by port name alone. A tracked printer is not
                    // re-created even if its driver name has changed since it was added.
                    if (DetectKnownDevice(printer))
                    {
                        DebugOutput.WriteLine("Service: UpdateDevicesList - This printer has already been identified: {0}", 3, printer.szPortName);
                        ListOfPrinters.Add(printer);
                        continue;
                    }

                    DebugOutput.WriteLine("Service: UpdateDevicesList - Tracing This Printer: {0}", 3, printer.szDriverName);

                    // Attempt to find the models from legacy and main.
                    DriverListModel currentModel = ModelsOfProducts[printer.szDriverName];
                    DriverListModel legacyModel = null;

                    if (LegacyModelsOfProducts != null)
                    {
                        legacyModel = LegacyModelsOfProducts[printer.szDriverName];
                    }

                    // Check if one of the models are defined
                    if (currentModel != null || legacyModel != null)
                    {
                        //get the emulation files for the device if they exist
                        String emulationPath = null;
                        // When both a main and a legacy model match, the main model wins, both for
                        // the emulation path and for the device type.
                        if (currentModel != null)
                        {
                            String fullPath = _productsDirectory + @"\" + currentModel.name;
                            emulationPath = LocateEmulationFiles(fullPath);
                        }
                        else if (legacyModel != null)
                        {
                            String fullPath = _legacyProductsDirectory + @"\" + legacyModel.name;
                            emulationPath = LocateEmulationFiles(fullPath);
                        }


                        // create and populate a full device
                        IHPDevice dev = null;
                        if (currentModel != null)
                        {
                            DeviceType deviceType = CyvoNex.DeviceType.LEDM;

                            //Concert Inhers string to DeviceType Enum
                            try
                            {
                                // Enum.Parse matches member names ignoring case, so "ledm" gives
                                // LEDM. Numeric text also parses: "2" gives THIRDPARTY1. An
                                // undefined number such as "7" gives a value that no case in
                                // CreateHPDevice handles, so no device is created. Unknown names
                                // and null throw and are caught, leaving the default.
                                deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), currentModel.inherits, true);
                            }
                            catch (Exception e)
                            {
                                DebugOutput.WriteLine("Service: UpdateDevicesList() - Inherit device type not recognized, defaulting to LEDM: {0}", 3, e.Message);
                            }

                            DebugOutput.WriteLine("", 3);
                            DebugOutput.WriteLine("The current model type is {0} device", 3, deviceType);

                            dev = CreateHPDevice(printer, deviceType, _hostIPAddress, emulationPath);
                        }
                        else if (legacyModel != null)
                        {
                            // Legacy models default to PLSXML rather than LEDM when their inherits
                            // text does not parse.
                            DeviceType deviceType = CyvoNex.DeviceType.PLSXML;

                            //Concert Inhers string to DeviceType Enum
                            try
                            {
                                deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), legacyModel.inherits, true);
                            }
                            catch (Exception e)
                            {
                                DebugOutput.WriteLine("Service: UpdateDevicesList() - Inherit device type not recognized, defaulting to PLSXML: {0}", 3, e.Message);
                            }

                            DebugOutput.WriteLine("", 3);
                            DebugOutput.WriteLine("The current model type is {0} device", 3, deviceType);

                            dev = CreateHPDevice(printer, deviceType, _hostIPAddress, emulationPath);
                        }

                        // Only a created device puts its printer into ListOfPrinters. A printer
                        // whose device could not be created stays untracked, so the next pass
                        // tries it again from the start.
                        if (dev != null) // By validating that this device is not null, we know for sure it is valid for service
                        {
                            // Keep track of this device in both tracking lists in this object
                            AddDeviceToDeviceList(dev.DeviceGUID, dev);

                            // Register for the device connection state change events
                            dev.DeviceConnectionChangeEvent += new DeviceConnectionChange(Registered_DeviceConnectionChangeEvent);

                            // Add printer to output list
                            ListOfPrinters.Add(printer);

                            // Mark that something changed in the enumeration of devices
                            returnValue |= PrinterEnumValues.PrinterEnumEventAdd;
                        }
                    }
                    else
                    {
                        // else it's not an IXVEVO Device or is not supported or not plugged in
                        DebugOutput.WriteLine("", 3);
                        DebugOutput.WriteLine("Device detected that is not Legacy or LEDM", 3);
                    }
                }

                // Enumerate through the device list to ensure that no devices has been removed.
                foreach (IHPDevice trackedDevice in SyncdDevices.Values)
                {
                    // ListOfPrinters holds both the already-known printers and the ones just
                    // added. A device created in this pass is therefore never removed in the same
                    // pass. Port names are compared as string values.
                    Boolean isInPrinterList = false;
                    foreach (PRINTER_INFO printer in ListOfPrinters)
                    {
                        if (trackedDevice.InternalPrinterStruct.szPortName == printer.szPortName)
                        {
                            isInPrinterList = true;
                            break;
                        }
                    }

                    if (!isInPrinterList)
                    {
                        // this means the device was removed from the system, remove it from our tracking 
                        GuidsToRemove.Add(trackedDevice.DeviceGUID);

                        // Mark that something changed in the Enumeration of devices
                        returnValue |= PrinterEnumValues.PrinterEnumEventRemove;
                    }
                }

                DebugOutput.WriteLine("Service: UpdateDevicesList - Successfully added all printers to Devices tracking list", 3);

            }
            else
            {
                // Null List this means no printers were detected
                DebugOutput.WriteLine("Service: UpdateDevicesList -  TempList was Null.", 3);
                // A null list means no printers at all, so every tracked device is marked for
                // removal. With nothing tracked, the result stays Unchanged.
                if (SyncdDevices.Count > 0)
                {
                    DebugOutput.WriteLine("Service: UpdateDevicesList - System returned an EMPTY list of Printers.. Reacting", 3);
                    foreach (IHPDevice device in SyncdDevices.Values)
                    {
                        // this means the device was removed from the system, remove it from our tracking
                        GuidsToRemove.Add(device.DeviceGUID);
                    }
                    // Mark that something changed in the Enumeration of devices
                    returnValue |= PrinterEnumValues.PrinterEnumEventRemove;
                }
            }

            // Remove the printers from the list
            foreach (string guid in GuidsToRemove)
            {
                // Removal happens here, after the loop over SyncdDevices.Values, because changing
                // a Hashtable while enumerating it throws InvalidOperationException. The same
                // GUIDs go back to the caller for the removal notice.
                RemovedGuids.Add(guid);
                RemoveDeviceFromDeviceList(guid);
            }

            DebugOutput.WriteLine("Service: UpdateDevicesList - Number of guids in removed list is: {0}", 3, RemovedGuids.Count);
            DebugOutput.WriteLine("Exiting UpdateDevicesList method in Service", 3);
            return returnValue;
        }

        /// <summary>
        /// Detects if an attached USB device is known to the service.
        /// </summary>
        /// <param name="PI"></param>
        /// <returns></returns>
        private bool DetectKnownDevice(PRINTER_INFO PI)
        {
            // Linear scan by port name. It assumes every tracked device has a non-null port name.
            bool returnValue = false;

            foreach (IHPDevice deviceTemp in SyncdDevices.Values)
            {
                if (deviceTemp.InternalPrinterStruct.szPortName.Equals(PI.szPortName))
                {
                    returnValue = true;
                    break;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Removes a device from the tracking list
        /// </summary>
        /// <param name="DeviceGuid"></param>
        private void RemoveDeviceFromDeviceList(string DeviceGuid)
        {
            // Removing a GUID that is not present does nothing.
            SyncdDevices.Remove(DeviceGuid);
        }

        /// <summary>
        /// Reads the current count of devices being tracked
        /// </summary>
        public int NumDevices
        {
            // Reads the count without taking the device lock.
            get
            {
                return this.SyncdDevices.Count;
            }
        }
        #endregion

        #region DeviceDiscoveryTimer and Thread

        /// <summary>
        /// The writer lock covers only the loop that queues the work. DoDeviceDiscovery runs on
        /// pool threads after the lock is released, so a device removed in the meantime is still
        /// handed to it. First tick comes after 600 ms, then every 60 s.
        /// </summary>
        private void DeviceDiscoveryTimer_Tick(object stateInfo)
        {
            DebugOutput.WriteLine("Entering DeviceDiscoveryTimer_Tick method in Service.", 3);

            try
            {
                // Grab the writer lock
                _deviceRWL.AcquireWriterLock(_writerTimeOut);

                try
                {
                    DebugOutput.WriteLine("Service - DeviceDiscoveryTimer_Tick - Inside Lock for device polling update. ", 3);

                    foreach (IHPDevice device in SyncdDevices.Values)
                    {
                        System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(DoDeviceDiscovery), device);
                    }
                }

                finally
                {
                    if (_deviceRWL.IsWriterLockHeld)
                        _deviceRWL.ReleaseWriterLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - DeviceDiscoveryTimer_Tick: Device writer lock timed out.", 3
                );
            }
            DebugOutput.WriteLine("Exiting DeviceDiscoveryTimer_Tick method in Service.", 3);
        }

        /// <summary>
        /// Called when _deviceDiscoveryTimer fires the _deviceDiscoveryTimerTickDelegate.
        /// Kick device in to checking connectivity, if the device is no tconnected
        /// </summary>
        private void DoDeviceDiscovery(object stateInfo)
        {
            DebugOutput.WriteLine("Service:DoDeviceDiscovery: Starting method.", 3);

            IHPDevice device = (IHPDevice)stateInfo;

            // Only disconnected devices are asked to run discovery.
            if (!device.IsDeviceConnected)
            {
                DebugOutput.WriteLine("Service:DoDeviceDiscovery: device not connected, calling DeviceDiscovery() method in HPDevice object.", 3);
                device.DeviceDiscovery();
            }
            DebugOutput.WriteLine("Service:DoDeviceDiscovery: Leaving method.", 3);
        }
        #endregion

        #region DeviceEventTimer and Thread

        /// <summary>
        /// Same pattern as the discovery tick: the lock covers queuing only. First tick comes after
        /// 600 ms, then every 10 s.
        /// </summary>
        private void DeviceEventTimer_Tick(object stateInfo)
        {
            DebugOutput.WriteLine("Entering DeviceEventTimer_Tick method in Service.", 3);

            try
            {
                // Grab the writer lock
                _deviceRWL.AcquireWriterLock(_writerTimeOut);

                try
                {
                    DebugOutput.WriteLine("Service - DeviceEventTimer_Tick - Inside Lock for device polling update. ", 3);

                    foreach (IHPDevice device in SyncdDevices.Values)
                    {
                        System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(DoDeviceEvent), device);
                    }
                }

                finally
                {
                    if (_deviceRWL.IsWriterLockHeld)
                        _deviceRWL.ReleaseWriterLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - DeviceEventTimer_Tick: Device writer lock timed out.", 3
                );
            }
            DebugOutput.WriteLine("Exiting DeviceEventTimer_Tick method in Service.", 3);
        }

        /// <summary>
        /// Called when _deviceEventTimer fires the _deviceEventTimerTickDelegate.
        /// Alerts the device that it may have events (more than a few seconds since last event query)  
        /// in its tracking location
        /// </summary>
        private void DoDeviceEvent(object stateInfo)
        {
            DebugOutput.WriteLine("Service:DoDeviceEvent: Starting method.", 3);

            IHPDevice device = (IHPDevice)stateInfo;

            // Polling is only for connected, registered devices that cannot receive kick events.
            // Devices that can receive kicks are never polled here.
            if (device.IsDeviceConnected && device.IsRegisteredForEvents && !device.CanReceiveKickEvents)
            {
                DebugOutput.WriteLine("Service:DoDeviceEvent: device connected and registered for events, calling ProcessEvents() method in HPDevice object.", 3);
                device.ProcessEvents();
            }

            DebugOutput.WriteLine("Service:DoDeviceEvent: Leaving method.", 3);
        }
        #endregion

        #region Override Events

        /// <summary>
        /// Method to force Service to start
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Call the two important methods to set up our directory of devices and
            // open the pipe for clients to connect and obtain a alough to the printer command
            // state machine

            // Obtain the preferences
            this.SetApplicationPreferences(args);

            // The steps below depend on earlier ones. _enumFromFile, loaded with the preferences,
            // decides whether the legacy registry lookup runs. The locks and tables must exist
            // before the first discovery and event ticks, 600 ms after their timers start.
            // _hostIPAddress must be set before any device is created, because every device
            // receives it. Exceptions from these steps are not caught here.
            DebugOutput.WriteLine("Entering OnStart method in Service.", 3);

            // Register for unhandled exceptions
            this.RegisterForUnhandledAppDomainExceptions();

            // Initialize Lock objects
            this.InitializeReaderWriterLocks();

            // Output startup debug information
            this.OutputStartupDebugInfo();

            // Obtain the legacy key information 
            this.ObtainLegacyKeyInformation();

            // Set the host IP information for usage within the service
            this.SetHostIPInformation();

            // Create Synchronized Lists
            this.CreateClientDeviceTables();

            // Start of the DeviceEnumeration process to enumerate and create all the devices
            // Start the device timer also
            this.BeginDeviceEnumeration();

            // Start the device discovery process, this basically starts timer to periodically 
            // walk through device list to see if device is comms connected (not yet)
            this.BeginDeviceDiscovery();

            // Start the Device Event timer to periodically do work for devcies to give notification of 
            // information that is avaialble for clients
            this.BeginEventTimer();

            // Start the Client Pipe Activation
            this.ActivateClientPipe();

            // Start the service
            base.OnStart(args);
            DebugOutput.WriteLine("Exiting OnStart method in Service.", 3);
        }

        /// <summary>
        /// Method to force the Service to stop
        /// </summary>
        protected override void OnStop()
        {
            // Timers are disposed first so no new ticks queue work. Work already queued on the
            // thread pool can still run after this point. Client notices and device listener
            // release happen only when the pipe was started.
            DebugOutput.WriteLine("Entering OnStop method in Service.", 3);

            // Erase the timers
            DebugOutput.WriteLine("Dispose of _deviceEnumerationTimer, if running", 3);
            if (_deviceEnumerationTimer != null)
            {
                _deviceEnumerationTimer.Dispose();
                _deviceEnumerationTimer = null;
            }

            DebugOutput.WriteLine("Dispose of _deviceDiscoveryTimer, if running", 3);
            if (_deviceDiscoveryTimer != null)
            {
                _deviceDiscoveryTimer.Dispose();
                _deviceDiscoveryTimer = null;
            }

            DebugOutput.WriteLine("Dispose of _deviceEventTimer, if running", 3);
            if (_deviceEventTimer != null)
            {
                _deviceEventTimer.Dispose();
                _deviceEventTimer = null;
            }

            // Kill dat pipe
            if (_pipeStarted)
            {
                DebugOutput.WriteLine("Service: OnStop - Pipe is running we are shutting it down.", 3);

                try
                {
                    DebugOutput.WriteLine("Service: OnStop - Sending Termination Notice to all clients.", 3);

                    // For each of the client nodes we will send them a message that service is going down
                    // before closing the pipe
                    if (this.SyncdClients.Count > 0)
                    {
                        // The count is read without the lock. The lock is taken only around the
                        // loop that sends the notices.
                        lock (SyncdClients)
                        {
                            foreach (ClientInfo client in SyncdClients.Values)
                            {
                                client.SendTerminationNotice();
                            }
                        }
                    }//end if
                }
                catch (NullReferenceException Ngx)
                {
                    DebugOutput.WriteLine(Ngx.Message, 3);
                }
                catch (Exception x)
                {
                    DebugOutput.WriteLine(x.Message, 3);
                }

                // Release the event listeners of the devices still registered for events
                bool unregistered;
                // Only devices whose event listener is still registered are released.
                foreach (IHPDevice device in this.SyncdDevices.Values)
                {
                    if (device.IsRegisteredForEvents)
                    {
                        unregistered = device.UnregisterEventListener();
                    }
                }

                DebugOutput.WriteLine("Service: OnStop - All Clients notified of shutdown proceeding with pipe closure.", 3);

                // close up the stream
                this.CloseRegistrationPipe();
            }

            ExitCode = 0; // S_OK

            base.OnStop();
            DebugOutput.WriteLine("Exiting OnStop method in Service.", 3);
        }

        /// <summary>
        /// Method to force the Service to pause
        /// </summary>
        protected override void OnPause()
        {
            // Only logs. The timers and the pipe keep running while the service is paused.
            DebugOutput.WriteLine("Entering OnPause method in Service.", 3);
            base.OnPause();
            DebugOutput.WriteLine("Exiting OnPause method in Service.", 3);
        }

        /// <summary>
        /// Method to force the Service to resume
        /// </summary>
        protected override void OnContinue()
        {
            DebugOutput.WriteLine("Entering OnContinue method in Service.", 3);
            base.OnContinue();
            DebugOutput.WriteLine("Exiting OnContinue method in Service.", 3);
        }

        /// <summary>
        /// What happens when a session change occurs.
        /// </summary>
        /// <param name="changeDescription">session change description with reason and session of change</param>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            DebugOutput.WriteLine("Entering OnSessionChange method in Service.", 3);

            // Each recognized reason is logged the same way, and reasons not listed are not
            // logged. This override is called only because CanHandleSessionChangeEvent is set in
            // InitializeComponent.
            if (changeDescription.Reason == SessionChangeReason.ConsoleConnect)
            {
                DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " + changeDescription.Reason.ToString(), 3);
            }

            if (changeDescription.Reason == SessionChangeReason.ConsoleDisconnect)
            {
                DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " + changeDescription.Reason.ToString(), 3);
            }

            if (changeDescription.Reason == SessionChangeReason.RemoteConnect)
            {
                DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " + changeDescription.Reason.ToString(), 3);
            }

            if (changeDescription.Reason == SessionChangeReason.RemoteDisconnect)
            {
                DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " + changeDescription.Reason.ToString(), 3);
            }

            if (changeDescription.Reason == SessionChangeReason.SessionLock)
            {
                DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " + changeDescription.Reason.ToString(), 3);
            }

            if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
            {
                DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " + changeDescription.Reason.ToString(), 3);
            }

            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " + changeDescription.Reason.ToString(), 3);
            }

            if (changeDescription.Reason == SessionChangeReason.SessionRemoteControl)
            {
                DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " + changeDescription.Reason.ToString(), 3);
            }

            if (changeDescription.Reason == SessionChangeReason.SessionUnlock)
            {
                DebugOutput.WriteLine("Service: OnSessionChange - Reason for Change: " + changeDescription.Reason.ToString(), 3);
            }

            base.OnSessionChange(changeDescription);
            DebugOutput.WriteLine("Exiting OnSessionChange method in Service.", 3);
        }

        /// <summary>
        /// What happens when a Custom Command is received from SCM.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            // Every custom command code is accepted and ignored apart from logging.
            DebugOutput.WriteLine("Entering OnCustomCommand method in Service.", 3);
            base.OnCustomCommand(command);
            DebugOutput.WriteLine("Exiting OnCustomCommand method in Service.", 3);
        }

        /// <summary>
        /// What happens when the operating system is shutting down.
        /// </summary>
        protected override void OnShutdown()
        {
            DebugOutput.WriteLine("Entering OnShutdown method in Service.", 3);
            // Nothing on this path disposes the timers or closes the pipe. That happens only in
            // OnStop. This override is called only because CanShutdown is set in
            // InitializeComponent.
            this.NotifyDevicesPcIsShuttingDown();
            base.OnShutdown();
            DebugOutput.WriteLine("Exiting OnShutdown method in Service.", 3);
        }

        /// <summary>
        /// Called when the PC is shutting down; only traces the call.
        /// </summary>
        private void NotifyDevicesPcIsShuttingDown()
        {
            DebugOutput.WriteLine("Entering NotifyClientsPcIsShuttingDown method in Service.", 3);
            DebugOutput.WriteLine("Exiting NotifyClientsPcIsShuttingDown method in Service.", 3);
        }
        #endregion

        #region Send Methods for notifying clients

        /// <summary>
        /// Creates a client instance and populates with callback URL.
        /// Used by Im_OnFirstRegisterEvent method.
        /// </summary>
        private ClientInfo CreateClient(String ClientGUID, String ClientURL, ClientCallBackClass ccbc)
        {
            // ClientInfo takes the callback before the URL, in a different order from this
            // method's parameters.
            return new ClientInfo(ClientGUID, ccbc, ClientURL);
        }

        /// <summary>
        /// Adds a client instance to the client tracking list.
        /// </summary>
        private bool AddClientToTrackingList(ClientInfo client)
        {
            DebugOutput.WriteLine("Entering AddClientToTrackingList method in Service.", 3);
            // A duplicate GUID makes Hashtable.Add throw. The exception is logged and the result
            // is false, and the first registration stays in place.
            lock (SyncdClients)
            {
                try
                {
                    this.SyncdClients.Add(client.ClientGUID, client);
                }
                catch (Exception e)
                {
                    DebugOutput.WriteLine("CyvoNex.AddClientToTrackingList() exception ({0}): {1}", 3, e.GetType().ToString(), e.Message);
                    return false;
                }
            }
            DebugOutput.WriteLine("Exiting AddClientToTrackingList method in Service.", 3);
            return true;
        }

        /// <summary>
        /// Gets a client instance from the client tracking list with the specified GUID.
        /// </summary>
        private ClientInfo GetClient(string guid)
        {
            // Linear scan comparing string values. It finds the same entry as the indexer would
            // and gives null when the GUID is absent.
            lock (SyncdClients)
            {
                foreach (string cGuid in SyncdClients.Keys)
                {
                    // Comparing via value, so a == operator to call .Equals
                    if (cGuid == guid)
                    {
                        // found it, return it
                        return (ClientInfo)SyncdClients[cGuid];
                    }
                }
            }
            // not found
            return null;
        }

        /// <summary>
        /// Notifies clients of an device addition event
        /// </summary>
        private void NotifyClientsofAddition(object infoState)
        {
            // The state object is not used. One send per client runs under the lock, so a slow
            // client delays the ones after it.
            lock (SyncdClients)
            {
                foreach (ClientInfo client in this.SyncdClients.Values)
                {
                    client.SendEnumerationAddNotice();
                }
            }
        }

        /// <summary>
        /// Notifies clients of an device removal event.
        /// </summary>
        private void NotifyClientsofRemoval(object infoState)
        {
            lock (SyncdClients)
            {
                foreach (ClientInfo client in this.SyncdClients.Values)
                {
                    // Every client receives the same array of removed GUIDs.
                    string[] portRemoved = (string[])infoState;
                    client.SendEnumerationRemoveNotice(portRemoved);
                }
            }
        }
        #endregion

        #region Client Tracking Methods

        /// <summary>
        /// Removes a client instance from the client tracking list with the specified GUID.
        /// </summary>
        private bool RemoveClientFromTrackingList(string ClientGUID)
        {
            DebugOutput.WriteLine("Entering RemoveClientFromTrackingList method in Service.", 3);
            // Always returns true. An unknown GUID leaves the table unchanged.
            if (SyncdClients != null)
            {
                lock (SyncdClients)
                {
                    this.SyncdClients.Remove(ClientGUID);
                }
            }
            DebugOutput.WriteLine("Exiting RemoveClientFromTrackingList method in Service.", 3);
            return true;
        }

        /// <summary>
        /// Reads the current count of client being tracked
        /// </summary>
        public int NumClients
        {
            // Reads the count without taking the client lock.
            get
            {
                return this.SyncdClients.Count;
            }
        }
        #endregion

        #region Client Connection Methods

        /// <summary>
        /// Reads boolean flag for pipe activation set in the pipe activation thread procedure
        /// </summary>
        public bool IsPipeActivated
        {
            get
            {
                return this._pipeStarted;
            }
        }

        /// <summary>
        /// Thread routine that actually activates the channel
        /// </summary>
        private void DoPipeActivation(object stateInfo)
        {
            DebugOutput.WriteLine("Service:DoPipeActivation: Starting method.", 3);

            bool ranOk = false;

            // When the pipe is already up, ranOk stays false, so the failure message is logged
            // even though the channel is running.
            if (!this._pipeStarted)
            {
                DebugOutput.WriteLine("Service: DoPipeActivation - Pipe hasn't been started starting pipe.", 3);
                ranOk = OpenUpRegistrationPipe();
            }

            if (ranOk)
                DebugOutput.WriteLine("Service: DoPipeActivation - Pipe has been started.", 3);
            else
                DebugOutput.WriteLine("Service: DoPipeActivation - Pipe hasn't been started failure was present.", 3);

            DebugOutput.WriteLine("Service:DoPipeActivation: Leaving method.", 3);
        }

        /// <summary>
        /// Activates the Registration Pipe wrapper method
        /// </summary>
        /// <returns>whether the call worked</returns>
        private bool OpenUpRegistrationPipe()
        {
            DebugOutput.WriteLine("Entering OpenUpRegistrationPipe method in Service.", 3);
            // A null ChannelName preference selects the fixed defaults below. The fixed name is
            // stored in _channelName so CloseRegistrationPipe looks up the same channel. Any later
            // call takes the other branch, because _channelName is then no longer null.
            if (this._channelName == null)
            {
                this._channelName = "HPPortMonitorMaster";
                String channelURI = "hpmon";
                String objectURI = "Main.URI";
                DebugOutput.WriteLine("Service: OpenUpRegistrationPipe - Activating Channel.", 3);
                bool activated = this.ActivateChannel(this._channelName, channelURI, objectURI);

                bool returnValue = false;
                if (activated == true)
                {
                    DebugOutput.WriteLine("Service: OpenUpRegistrationPipe - Channel was activated successfully", 3);
                    this._pipeStarted = true;
                    returnValue = true;
                }
                else
                {
                    DebugOutput.WriteLine("Service: OpenUpRegistrationPipe - Channel was NOT activated successfully", 3);
                    this._pipeStarted = false;
                    returnValue = false;
                }
                DebugOutput.WriteLine("Exiting OpenUpRegistrationPipe method in Service.", 3);
                return returnValue;
            }
            else
            {
                // Read the data from the preferences object

                _channelName = (String)HPTools.Preferences.GetValue("ChannelName");
                // Channel name, channel URI and object URI all come from preferences in this
                // branch. All three must be present for ActivateChannel to build a usable channel.
                String channelURI = (String)HPTools.Preferences.GetValue("ChannelURI");
                String objectURI = (String)HPTools.Preferences.GetValue("ObjectURI");

                // read the uri directly from the preferences
                DebugOutput.WriteLine("Service: OpenUpRegistrationPipe - Activating Channel.", 3);
                bool activated = this.ActivateChannel(this._channelName, channelURI, objectURI);
                bool returnValue = false;

                if (activated == true)
                {
                    DebugOutput.WriteLine("Service: OpenUpRegistrationPipe - Channel was activated successfully", 3);
                    this._pipeStarted = true;
                    returnValue = true;
                }
                else
                {
                    DebugOutput.WriteLine("Service: OpenUpRegistrationPipe - Channel was NOT activated successfully", 3);
                    this._pipeStarted = false;
                    returnValue = false;
                }
                DebugOutput.WriteLine("Exiting OpenUpRegistrationPipe method in Service.", 3);
                return returnValue;
            }
        }

        /// <summary>
        /// Actually activates the channel that connects the objects in the service with future connections from remote object channels
        /// </summary>
        /// <param name="ChannelName">the name of the channel</param>
        /// <param name="ChannelURI">the URI of the channel</param>
        /// <param name="ObjectURI">the URI the entry point in the service object export</param>
        /// <returns></returns>
        [SecurityPermission(SecurityAction.Demand)]
        private bool ActivateChannel(String ChannelName, String ChannelURI, String ObjectURI)
        {
            // Returns true only after the channel is registered, the singleton type is published,
            // and every event handler is attached. Any exception on the way is logged and gives
            // false, and OpenUpRegistrationPipe then leaves _pipeStarted false.
            DebugOutput.WriteLine("Entering ActivateChannel method in Service.", 3);
            DebugOutput.WriteLine("   ChannelName = {0}", 3, ChannelName);
            DebugOutput.WriteLine("   ChannelURI = {0}", 3, ChannelURI);
            DebugOutput.WriteLine("   ObjectURI = {0}", 3, ObjectURI);

            bool returnValue = false;

            try
            {
                // Try to set up client connect based channel for remoting
                // iteration 2: use IPCChannel for local pipe creation (no network stack in the SOAP model)
                // The BinaryClientFormatterSinkProvider and BinaryServerFormatterSinkPorvider properties
                // are a must for IPCChannel creation.  The authorized group, specified by creating
                // NT4.0 SID for world authenticated users (S-1-1-0), is an optional parameter that
                // when specified protects the pipe from unauthorized users
                BinaryServerFormatterSinkProvider serverSinkProvider = new BinaryServerFormatterSinkProvider();

                // Change the FilterLevel on serverSinkProvider to Full incase Setup doesn't do it
                serverSinkProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;

                BinaryClientFormatterSinkProvider clientSinkProvider = new BinaryClientFormatterSinkProvider();

                System.Collections.Hashtable props = new System.Collections.Hashtable();

                // portName names the local pipe and becomes the host part of the ipc URL. name is
                // the key CloseRegistrationPipe later passes to ChannelServices.GetChannel, so it
                // must stay equal to _channelName.
                props["portName"] = ChannelURI;
                props["name"] = ChannelName;

                props["authorizedGroup"] = SIDProcessor.NameOfWorldSid;

                // IPCChannel is the optimal pipe for all local communications
                System.Runtime.Remoting.Channels.Ipc.IpcChannel ipcChannel =
                    new System.Runtime.Remoting.Channels.Ipc.IpcChannel(
                        props, clientSinkProvider, serverSinkProvider);

                // RegisterChannel below gets true as its second argument, because IpcChannel
                // implements ISecurableChannel, so the channel is registered with security
                // enabled. Registering a second channel under the same name throws, and the catch
                // turns that into a false return.
                DebugOutput.WriteLine("Service: ActivateChannel - Named used for authorizedGroup: " + SIDProcessor.NameOfWorldSid, 3);


                // register the communication channel on the service process (the selection of the exmple applies
                // to the service process that is presenting a singleton object, that is the InitializationMessage
                System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(ipcChannel, (ipcChannel as object) is ISecurableChannel);

                DebugOutput.WriteLine("Service: ActivateChannel - Channel was registered successfully", 3);

                // Do Singleton Objects:
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(InitializationMessage), ObjectURI, WellKnownObjectMode.Singleton);

                // now set up singelton client on server side

                string[] myUrl = ipcChannel.GetUrlsForUri(ObjectURI);

                if ((myUrl != null) && (myUrl[0] != null))
                {
                    // The service obtains the singleton through its own registered URL rather than
                    // constructing it. This way it subscribes to the same instance that remote
                    // clients reach, and events they trigger there call back into the handlers
                    // below.
                    this._im = ((InitializationMessage)System.Activator.GetObject(typeof(InitializationMessage), myUrl[0]));

                    // Hook the events up
                    this._im.OnFirstRegisterEvent += new InitializationMessage.OnFirstRegisterDelegate(Im_OnFirstRegisterEvent);
                    // The unregister event reuses the first-register delegate type, since both
                    // carry a client GUID and a callback URL.
                    this._im.OnUnregisterEvent += new InitializationMessage.OnFirstRegisterDelegate(Im_OnUnregisterEvent);
                    this._im.ReturnDeviceListEvent += new InitializationMessage.ReturnDeviceListDelegate(Im_ReturnDeviceListEvent);
                    this._im.DeviceCommunicationCallbackEvent += new InitializationMessage.DeviceCommunicationCallback(Im_DeviceCommunicationCallbackEvent);
                    this._im.HttpGetRequestEvent += new InitializationMessage.HttpGetRequestDelegate(Im_HttpGetRequestEvent);
                    this._im.HttpMultipleGetRequestsEvent += new InitializationMessage.HttpMultipleGetRequestsDelegate(Im_HttpMultipleGetRequestsEvent);
                    this._im.HttpPutRequestEvent += new InitializationMessage.HttpPutRequestDelegate(Im_HttpPutRequestEvent);
                    this._im.HttpPostRequestEvent += new InitializationMessage.HttpPostRequestDelegate(Im_HttpPostRequestEvent);
                    this._im.HttpDeleteRequestEvent += new InitializationMessage.HttpDeleteRequestDelegate(Im_HttpDeleteRequestEvent);
                    this._im.ClientForcedEnumerationEvent += new InitializationMessage.ClientForcedEnumeration(Im_ClientForcedEnumerationEvent);
                    this._im.ClientRegisterForEventsEvent += new InitializationMessage.ClientRegisterForEvents(Im_ClientRegisterForEventsEvent);
                    this._im.ClientUpdateEventsForDeviceEvent += new InitializationMessage.ClientUpdateEventsForDevice(Im_ClientUpdateEventsForDeviceEvent);
                    this._im.ClientUnregisterForEventsEvent += new InitializationMessage.ClientUnregisterForEvents(Im_ClientUnregisterForEventsEvent);
                    this._im.ClientRegisterForConnectionChangeEventsEvent += new InitializationMessage.ClientRegisterForConnectionChangeEvents(Im_ClientRegisterForConnectionChangeEventsEvent);
                    this._im.ClientUnregisterForConnectionChangeEventsEvent += new InitializationMessage.ClientUnregisterForConnectionChangeEvents(Im_ClientUnregisterForConnectionChangeEventsEvent);

                    returnValue = true;
                    DebugOutput.WriteLine("Service: ActivateChannel - All events have been registred for successfully, finished initialization", 3);
                }
            }
            catch (Exception e)
            {
                DebugOutput.WriteLine("Service: ActivateChannel - Failure to start Channel!", 3);
                DebugOutput.WriteLine("Service: ActivateChannel ({0}) - {1}", 3, e.GetType().ToString(), e.Message);
            }

            DebugOutput.WriteLine("Exiting ActivateChannel method in service.", 3);

            return returnValue;
        }

        /// <summary>
        /// for life cycle on the service process, this is only called once, not sure if keeping it
        /// </summary>
        /// <returns>boolean whether the call worked</returns>
        private bool CloseRegistrationPipe()
        {
            DebugOutput.WriteLine("Entering CloseRegistrationPipe method in Service.", 3);
            // Looks the channel up by _channelName, so this works only while that field still
            // holds the name given to the channel's name property. Always returns true.
            if (_pipeStarted)
            {
                // iteration 2: use IPCChannel.  If we ever decide to change this, it
                // should not effect this section
                System.Runtime.Remoting.Channels.IChannel chnn = System.Runtime.Remoting.Channels.ChannelServices.GetChannel(this._channelName);

                // disconnect from channel
                System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(chnn);
                this._pipeStarted = false;
            }
            DebugOutput.WriteLine("Exiting CloseRegistrationPipe method in Service.", 3);
            return true;
        }
        #endregion

        #region Client Callback Events from Clients
        private void Im_ClientForcedEnumerationEvent()
        {
            // Returns at once, so the client learns the outcome only through the add and remove
            // notices that a changed pass sends.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(DoDeviceEnumeration));
        }

        /// <summary>
        /// The caller must pass a null or empty list. A non-empty one is refused with ReturnValue
        /// false. On a lock timeout, ReturnValue keeps the value the caller passed in.
        /// </summary>
        private void Im_ReturnDeviceListEvent(ref ArrayList ListOfDevices, ref Boolean ReturnValue)
        {
            DebugOutput.WriteLine("Entering Im_ReturnDeviceListEvent method in Service.", 3);

            try
            {
                // Grab the reader lock
                _deviceRWL.AcquireReaderLock(_readerTimeOut);

                try
                {

                    if (this.SyncdDevices != null)
                    {
                        DebugOutput.WriteLine("Service: Im_ReturnDeviceListEvent - List of SyncdDevices isn't null, populating return structure", 3);
                        if (ListOfDevices == null || ListOfDevices.Count == 0)
                        {
                            DebugOutput.WriteLine("Service: Im_ReturnDeviceListEvent - Populating list with the following count of devices: " + this.SyncdDevices.Count.ToString(), 3);
                            ListOfDevices = new ArrayList();

                            foreach (IHPDevice device in this.SyncdDevices.Values)
                            {
                                ListOfDevices.Add(device.InternalPrinterStruct);
                            }
                            ReturnValue = true;
                        }
                        else
                        {
                            DebugOutput.WriteLine("Service: Im_ReturnDeviceListEvent - Something is wrong caller gave us data, returning fail", 3);
                            ReturnValue = false;
                        }
                    }
                    else
                    {
                        DebugOutput.WriteLine("Service: Im_ReturnDeviceListEvent - Devices do not exist passing fail back to caller", 3);
                        ReturnValue = false;
                    }
                }
                finally	// use a finally block to ensure that the lock will be released
                {
                    // Release the reader lock
                    if (_deviceRWL.IsReaderLockHeld)
                        _deviceRWL.ReleaseReaderLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - Im_ReturnDeviceListEvent: Device reader lock timed out.", 3
                );
            }
            DebugOutput.WriteLine("Exiting Im_ReturnDeviceListEvent method in Service.", 3);
        }
        #endregion

        /// <summary>
        /// Unknown clients are ignored without a log entry. A client already registered is left as
        /// is.
        /// </summary>
        private void Im_ClientRegisterForConnectionChangeEventsEvent(string ClientGUID)
        {
            try
            {
                // Grab the writer lock
                _clientRWL.AcquireWriterLock(_writerTimeOut);
                try
                {
                    if (SyncdClients.ContainsKey(ClientGUID))
                    {
                        ClientInfo tempClient = (ClientInfo)SyncdClients[ClientGUID];
                        if (!tempClient.IsRegisteredForConnectionEvents)
                        {
                            tempClient.RegisterForConnectionEvents();
                        }
                    }
                }
                finally	// use a finally block to ensure that the lock will be released
                {
                    // Release the writer lock
                    if (_clientRWL.IsWriterLockHeld)
                        _clientRWL.ReleaseWriterLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - Im_ClientRegisterForConnectionChangeEventsEvent: Client writer lock timed out.", 3
                );
            }
        }

        /// <summary>
        /// Looks up the device by GUID and forwards the request to GetRequest, as
        /// Im_HttpGetRequestEvent does. receivedResponse is cleared only after the reader lock is
        /// obtained. On a lock timeout, both it and devResponse keep whatever the caller passed in.
        /// An unknown GUID gives null from the Hashtable indexer and leaves receivedResponse false.
        /// </summary>
        private void Im_DeviceCommunicationCallbackEvent(string DeviceGuid, DeviceRequest Request, ref DeviceResponse devResponse, ref bool receivedResponse)
        {
            DebugOutput.WriteLine("Entering Im_DeviceCommunicationCallbackEvent method in Service.", 3);
            DebugOutput.WriteLine("Service - Im_DeviceCommunicationCallbackEvent - Requesting communication with the following device: " + DeviceGuid, 3);

            try
            {
                // Grab the reader lock
                _deviceRWL.AcquireReaderLock(_readerTimeOut);
                receivedResponse = false;

                try
                {

                    IHPDevice device = (IHPDevice)this.SyncdDevices[DeviceGuid];

                    // Check for null condition
                    if (device != null)
                    {
                        DebugOutput.WriteLine("Service - Im_DeviceCommunicationCallbackEvent - Found the Device for communication", 3);

                        //send a request from the client
                        //get a response from the device

                        // Modification due to sensor event callback
                        // default method is execute method, which allows client to specific a uri
                        // Update this to handle the EWS focused requests, these are (GET generic, GET Multiple, PUT, DELETE, POST)
                        devResponse = device.GetRequest(Request);
                        if (devResponse != null)
                        {
                            receivedResponse = true;
                        }
                    }


                }
                finally	// use a finally block to ensure that the lock will be released
                {

                    // Release the reader lock

                    if (_deviceRWL.IsReaderLockHeld)
                        _deviceRWL.ReleaseReaderLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - Im_DeviceCommunicationCallbackEvent: Device reader lock timed out.", 3
                );
            }
            DebugOutput.WriteLine("Exiting Im_DeviceCommunicationCallbackEvent method in Service.", 3);
        }

        /// <summary>
        /// Device changed state to connected / not connected ... alert the registered clients
        /// </summary>
        /// <param name="Guid"></param>
        ///<param name="connectionState"></param>
        private void Registered_DeviceConnectionChangeEvent(String Guid, ServiceCommunicator.ConnectionState connectionState)
        {

            // Raised by devices through the subscription made in UpdateDevicesList. Each
            // registered client gets its own list, with the GUID first and the state second, and
            // is notified on a pool thread.
            DebugOutput.WriteLine("SERVICE: Registered_DeviceConnectionChangeEvent :: Entering Method.", 3);

            try
            {
                // Grab the reader lock
                _clientRWL.AcquireReaderLock(_readerTimeOut);

                try
                {
                    lock (SyncdClients)
                    {
                        foreach (ClientInfo client in this.SyncdClients.Values)
                        {
                            if (client.IsRegisteredForConnectionEvents)
                            {
                                ArrayList deviceData = new ArrayList();
                                deviceData.Add(Guid);
                                deviceData.Add(connectionState);

                                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(client.ConnectionChangeKickToClient), deviceData);
                            }
                        }
                    }
                }
                finally	// use a finally block to ensure that the lock will be released
                {
                    // Release the reader lock
                    if (_clientRWL.IsReaderLockHeld)
                        _clientRWL.ReleaseReaderLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - Registered_DeviceConnectionChangeEvent: Client reader lock timed out.", 3
                );
            }
            DebugOutput.WriteLine("SERVICE: Registered_DeviceConnectionChangeEvent :: Exiting Method.", 3);
        }

        private void Im_ClientUnregisterForConnectionChangeEventsEvent(string ClientGUID)
        {
            try
            {
                // Grab the writer lock
                _clientRWL.AcquireWriterLock(_writerTimeOut);
                try
                {
                    // The indexer gives null for a missing GUID, so the null check covers unknown
                    // clients.
                    ClientInfo tempClient = (ClientInfo)SyncdClients[ClientGUID];
                    if (tempClient != null && tempClient.IsRegisteredForConnectionEvents)
                    {
                        tempClient.UnregisterForConnectionEvents();
                    }
                }
                finally	// use a finally block to ensure that the lock will be released
                {
                    // Release the writer lock
                    if (_clientRWL.IsWriterLockHeld)
                        _clientRWL.ReleaseWriterLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - Im_ClientUnregisterForConnectionChangeEventsEvent: Client writer lock timed out.", 3
                );
            }
        }

        #region Client callbacks
        private void Im_OnFirstRegisterEvent(String Guid, String URL)
        {
            DebugOutput.WriteLine("Entering Im_OnFirstRegisterEvent method in Service.", 3);
            // .NET remoting callbacks that accept events need confirmation first
            ClientCallBackClass callback = (ClientCallBackClass)System.Activator.GetObject(typeof(ClientCallBackClass), URL);
            // This remote call happens before the client is tracked. If it throws, the client is
            // never added. If the GUID is already tracked, the existing entry is kept.
            callback.ConfirmWithClient();
            // Create a client and add them to the LinkList
            ClientInfo client = CreateClient(Guid, URL, callback);
            AddClientToTrackingList(client);
            DebugOutput.WriteLine("Exiting Im_OnFirstRegisterEvent method in Service.", 3);
        }

        private void Im_OnUnregisterEvent(String Guid, String URL)
        {
            DebugOutput.WriteLine("Entering Im_OnUnRegisterEvent method in Service.", 3);
            this.RemoveClientFromTrackingList(Guid);
            DebugOutput.WriteLine("Exiting Im_OnUnRegisterEvent method in Service.", 3);
        }

        /// <summary>
        /// The device listener is registered before the client is looked up. If the device is not
        /// tracked, or the lock times out, registered keeps the caller's value.
        /// </summary>
        private void Im_ClientRegisterForEventsEvent(String DeviceGUID, String ClientGUID, ServiceCommunicator.EventTypes[] types, ref Boolean registered)
        {
            try
            {
                // Grab the reader lock
                _deviceRWL.AcquireReaderLock(_readerTimeOut);

                try
                {
                    DebugOutput.WriteLine("Entering Im_ClientRegisterForEventsEvent method in Service.", 3);
                    DebugOutput.WriteLine("Service - Im_ClientRegisterForEventsEvent - Requesting event Registration with the following device: " + DeviceGUID, 3);

                    if (this.SyncdDevices.ContainsKey(DeviceGUID))
                    {
                        IHPDevice device = this.SyncdDevices[DeviceGUID] as IHPDevice;

                        // Check for null condition
                        if (device != null)
                        {
                            DebugOutput.WriteLine("Service - Im_ClientRegisterForEventsEvent - Found the Device for event registration", 3);

                            registered = device.RegisterEventListener();

                            if (registered)
                            {
                                if (SyncdClients.ContainsKey(ClientGUID))
                                {
                                    ClientInfo client = (ClientInfo)SyncdClients[ClientGUID];
                                    client.RegisterDeviceEvents(DeviceGUID, types);
                                }
                                else
                                    registered = false;
                            }

                        }
                    }

                }
                finally	// use a finally block to ensure that the lock will be released
                {
                    // Release the reader lock
                    if (_deviceRWL.IsReaderLockHeld)
                        _deviceRWL.ReleaseReaderLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - Im_ClientRegisterForEventsEvent: Device reader lock timed out.", 3
                );
            }
            DebugOutput.WriteLine("Exiting Im_ClientRegisterForEventsEvent method in Service.", 3);
        }

        /// <summary>
        /// Registered is only ever set to true, so the caller must pass it in as false. Unknown
        /// devices or clients, and lock timeouts, leave it untouched.
        /// </summary>
        private void Im_ClientUpdateEventsForDeviceEvent(string DeviceGUID, string ClientGUID, ServiceCommunicator.EventTypes[] types, ref Boolean Registered)
        {
            try
            {
                // Grab the reader lock
                _deviceRWL.AcquireReaderLock(_readerTimeOut);

                try
                {
                    DebugOutput.WriteLine("Entering Im_ClientUpdateEventsForDeviceEvent method in Service.", 3);
                    DebugOutput.WriteLine("Service - Im_ClientUpdateEventsForDeviceEvent - Requesting event updates to the following device: " + DeviceGUID, 3);

                    if (this.SyncdDevices.ContainsKey(DeviceGUID))
                    {
                        if (SyncdClients.ContainsKey(ClientGUID))
                        {
                            ClientInfo client = (ClientInfo)SyncdClients[ClientGUID];
                            client.UpdateRegisteredDeviceEvents(DeviceGUID, types);
                            Registered = true;
                        }
                    }
                }
                finally	// use a finally block to ensure that the lock will be released
                {
                    // Release the reader lock
                    if (_deviceRWL.IsReaderLockHeld)
                        _deviceRWL.ReleaseReaderLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - Im_ClientUpdateEventsForDeviceEvent: Device reader lock timed out.", 3
                );
            }
            DebugOutput.WriteLine("Exiting Im_ClientUpdateEventsForDeviceEvent method in Service.", 3);
        }

        /// <summary>
        /// Takes the device lock as a writer, while event registration takes it as a reader. This
        /// keeps any registration from running between counting the remaining clients and releasing
        /// the device listener. The caller's own entry is removed first, so the scan below sees
        /// only other clients. Example: clients A and B are both registered for device D. When A
        /// unregisters, B is still found, so the listener stays and unregistered is set to true.
        /// When B later unregisters, no client is found and D's listener is released. If the device
        /// or client is unknown, or the lock times out, unregistered keeps the value the caller
        /// passed in.
        /// </summary>
        private void Im_ClientUnregisterForEventsEvent(String DeviceGUID, String ClientGUID, ref Boolean unregistered)
        {
            DebugOutput.WriteLine("Entering Im_ClientUnregisterForEventsEvent method in Service.", 3);
            DebugOutput.WriteLine("Service - Im_ClientUnregisterForEventsEvent - Requesting event UnRegistration with the following device: " + DeviceGUID, 3);
            try
            {
                // Grab the writer lock
                _deviceRWL.AcquireWriterLock(_writerTimeOut);
                try
                {
                    if (this.SyncdDevices.ContainsKey(DeviceGUID))
                    {
                        IHPDevice device = this.SyncdDevices[DeviceGUID] as IHPDevice;

                        // Check for null condition
                        if (device != null)
                        {
                            DebugOutput.WriteLine("Service - Im_ClientUnregisterForEventsEvent - Found the Device for event unregistration", 3);
                            if (SyncdClients.ContainsKey(ClientGUID))
                            {
                                ClientInfo client = (ClientInfo)SyncdClients[ClientGUID];
                                client.UnregisterDeviceEvents(DeviceGUID);

                                /********
                                 * 
                                 * We Only unregister for device events when no one is registered for the device's events
                                 * 
                                 ********/

                                //test for other events
                                bool clientsStillResgisteredForDevice = false;
                                // Every client is checked, including ones registered only for
                                // other devices. The first client still registered for this device
                                // is enough to keep the listener.
                                foreach (ClientInfo cInfo in SyncdClients.Values)
                                {
                                    if (cInfo.IsDeviceRegisteredForEvents(DeviceGUID))
                                    {
                                        clientsStillResgisteredForDevice = true;
                                        break;
                                    }
                                }

                                if (!clientsStillResgisteredForDevice)
                                {
                                    DebugOutput.WriteLine("Service - Im_ClientUnregisterForEventsEvent - No more clients registered with this device: {0}, unregistering subscription with device", 3, DeviceGUID);
                                    unregistered = device.UnregisterEventListener();
                                }
                                else
                                {
                                    DebugOutput.WriteLine("Service - Im_ClientUnregisterForEventsEvent - More clients are registered with this device: {0}. Not unregistering subscription with device at this point", 3, DeviceGUID);
                                    unregistered = true;
                                }


                            }

                        }
                    }
                }
                finally	// use a finally block to ensure that the lock will be released
                {
                    // Release the writer lock
                    if (_deviceRWL.IsWriterLockHeld)
                        _deviceRWL.ReleaseWriterLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - Im_ClientUnregisterForEventsEvent: Device writer lock timed out.", 3
                );
            }
        }

        private void Im_HttpDeleteRequestEvent(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response, ref Boolean Success)
        {
            DebugOutput.WriteLine("Entering Im_HttpDeleteRequestEvent method in Service.", 3);
            DebugOutput.WriteLine("Service - Im_HttpDeleteRequestEvent - Requesting communication with the following device: " + DeviceGuid, 3);

            // Success is cleared before the lock is requested, so a lock timeout or an unknown
            // GUID both report failure. Response is then left as the caller passed it. Success
            // becomes true only when the device returns a non-null response.
            Success = false;

            try
            {
                // Grab the reader lock
                _deviceRWL.AcquireReaderLock(_readerTimeOut);

                try
                {
                    if (this.SyncdDevices.ContainsKey(DeviceGuid))
                    {
                        IHPDevice device = (IHPDevice)this.SyncdDevices[DeviceGuid];

                        // Check for null condition
                        if (device != null)
                        {
                            DebugOutput.WriteLine("Service - Im_HttpDeleteRequestEvent - Found the Device for communication", 3);

                            //send a request from the client

                            // Modification due to sensor event callback
                            // default method is execute method, which allows client to specific a uri
                            // Update this to handle the EWS focused requests, these are (GET generic, GET Multiple, PUT, DELETE, POST)
                            Response = device.DeleteRequest(Request);
                            if (Response != null)
                            {
                                Success = true;
                            }
                        }
                    }
                    else
                    {
                        DebugOutput.WriteLine("Service - Im_HttpDeleteRequestEvent - Found NOT the Device for communication, returning failure", 3);
                    }
                }
                finally	// use a finally block to ensure that the lock will be released
                {

                    // Release the reader lock

                    if (_deviceRWL.IsReaderLockHeld)
                        _deviceRWL.ReleaseReaderLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - Im_HttpDeleteRequestEvent: Device reader lock timed out.", 3
                );
            }
            DebugOutput.WriteLine("Exiting Im_HttpDeleteRequestEvent method in Service.", 3);
        }

        private void Im_HttpPostRequestEvent(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response, ref Boolean Success)
        {
            DebugOutput.WriteLine("Entering Im_HttpPostRequestEvent method in Service.", 3);
            DebugOutput.WriteLine("Service - Im_HttpPostRequestEvent - Requesting communication with the following device: " + DeviceGuid, 3);

            // Same contract as the delete handler: Success starts false and is set only when
            // PostRequest returns a non-null response.
            Success = false;

            try
            {
                // Grab the reader lock
                _deviceRWL.AcquireReaderLock(_readerTimeOut);

                try
                {
                    if (this.SyncdDevices.ContainsKey(DeviceGuid))
                    {
                        IHPDevice device = (IHPDevice)this.SyncdDevices[DeviceGuid];

                        // Check for null condition
                        if (device != null)
                        {
                            DebugOutput.WriteLine("Service - Im_HttpPostRequestEvent - Found the Device for communication", 3);

                            //send a request from the client

                            // Modification due to sensor event callback
                            // default method is execute method, which allows client to specific a uri
                            // Update this to handle the EWS focused requests, these are (GET generic, GET Multiple, PUT, DELETE, POST)
                            Response = device.PostRequest(Request);
                            if (Response != null)
                            {
                                Success = true;
                            }
                        }
                    }
                    else
                    {
                        DebugOutput.WriteLine("Service - Im_HttpPostRequestEvent - Found NOT the Device for communication, returning failure", 3);
                    }
                }
                finally	// use a finally block to ensure that the lock will be released
                {
                    // Release the reader lock

                    if (_deviceRWL.IsReaderLockHeld)
                        _deviceRWL.ReleaseReaderLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - Im_HttpPostRequestEvent: Device reader lock timed out.", 3
                );
            }
            DebugOutput.WriteLine("Exiting Im_HttpPostRequestEvent method in Service.", 3);
        }

        private void Im_HttpPutRequestEvent(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response, ref Boolean Success)
        {
            DebugOutput.WriteLine("Entering Im_HttpPutRequestEvent method in Service.", 3);
            DebugOutput.WriteLine("Service - Im_HttpPutRequestEvent - Requesting communication with the following device: " + DeviceGuid, 3);

            // Same contract as the delete handler, with the request forwarded to PutRequest.
            Success = false;

            try
            {
                // Grab the reader lock
                _deviceRWL.AcquireReaderLock(_readerTimeOut);

                try
                {
                    if (this.SyncdDevices.ContainsKey(DeviceGuid))
                    {
                        IHPDevice device = (IHPDevice)this.SyncdDevices[DeviceGuid];

                        // Check for null condition
                        if (device != null)
                        {
                            DebugOutput.WriteLine("Service - Im_HttpPutRequestEvent - Found the Device for communication", 3);

                            //send a request from the client

                            // Modification due to sensor event callback
                            // default method is execute method, which allows client to specific a uri
                            // Update this to handle the EWS focused requests, these are (GET generic, GET Multiple, PUT, DELETE, POST)
                            Response = device.PutRequest(Request);
                            if (Response != null)
                            {
                                Success = true;
                            }
                        }
                    }
                    else
                    {
                        DebugOutput.WriteLine("Service - Im_HttpPutRequestEvent - Found NOT the Device for communication, returning failure", 3);
                    }
                }
                finally	// use a finally block to ensure that the lock will be released
                {

                    // Release the reader lock

                    if (_deviceRWL.IsReaderLockHeld)
                        _deviceRWL.ReleaseReaderLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - Im_HttpPutRequestEvent: Device reader lock timed out.", 3
                );
            }
            DebugOutput.WriteLine("Exiting Im_HttpPutRequestEvent method in Service.", 3);
        }

        private void Im_HttpMultipleGetRequestsEvent(string DeviceGuid, ArrayList Requests, ref ArrayList Response, ref Boolean Success)
        {
            DebugOutput.WriteLine("Entering Im_HttpMultipleGetRequestsEvent method in Service.", 3);
            DebugOutput.WriteLine("Service - Im_HttpMultipleGetRequestsEvent - Requesting communication with the following device: " + DeviceGuid, 3);

            // The request list goes to the device unchanged, and the device's list becomes
            // Response. Success is false on timeout, on an unknown GUID, or when the device
            // returns null.
            Success = false;

            try
            {
                // Grab the reader lock
                _deviceRWL.AcquireReaderLock(_readerTimeOut);

                try
                {
                    if (this.SyncdDevices.ContainsKey(DeviceGuid))
                    {
                        IHPDevice device = (IHPDevice)this.SyncdDevices[DeviceGuid];

                        // Check for null condition
                        if (device != null)
                        {
                            DebugOutput.WriteLine("Service - Im_HttpMultipleGetRequestsEvent - Found the Device for communication", 3);

                            //send a request from the client

                            // Modification due to sensor event callback
                            // default method is execute method, which allows client to specific a uri
                            // Update this to handle the EWS focused requests, these are (GET generic, GET Multiple, PUT, DELETE, POST)
                            Response = device.MultipleGetRequest(Requests);
                            if (Response != null)
                            {
                                Success = true;
                            }
                        }
                    }
                    else
                    {
                        DebugOutput.WriteLine("Service - Im_HttpMultipleGetRequestsEvent - Found NOT the Device for communication, returning failure", 3);
                    }
                }
                finally	// use a finally block to ensure that the lock will be released
                {

                    // Release the reader lock
                    if (_deviceRWL.IsReaderLockHeld)
                        _deviceRWL.ReleaseReaderLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - Im_HttpMultipleGetRequestsEvent: Device reader lock timed out.", 3
                );
            }
            DebugOutput.WriteLine("Exiting Im_HttpMultipleGetRequestsEvent method in Service.", 3);
        }

        private void Im_HttpGetRequestEvent(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response, ref Boolean Success)
        {
            DebugOutput.WriteLine("Entering Im_HttpGetRequestEvent method in Service.", 3);
            DebugOutput.WriteLine("Service - Im_HttpGetRequestEvent - Requesting communication with the following device: " + DeviceGuid, 3);

            // Unlike Im_DeviceCommunicationCallbackEvent, which also calls GetRequest, this clears
            // Success before taking the lock. A lock timeout here therefore always reports
            // failure.
            Success = false;

            try
            {
                // Grab the reader lock
                _deviceRWL.AcquireReaderLock(_readerTimeOut);

                try
                {
                    if (this.SyncdDevices.ContainsKey(DeviceGuid))
                    {
                        IHPDevice device = (IHPDevice)this.SyncdDevices[DeviceGuid];

                        // Check for null condition
                        if (device != null)
                        {
                            DebugOutput.WriteLine("Service - Im_HttpGetRequestEvent - Found the Device for communication", 3);

                            //send a request from the client

                            // Modification due to sensor event callback
                            // default method is execute method, which allows client to specific a uri
                            // Update this to handle the EWS focused requests, these are (GET generic, GET Multiple, PUT, DELETE, POST)
                            Response = device.GetRequest(Request);
                            if (Response != null)
                            {
                                Success = true;
                            }
                        }
                    }
                    else
                    {
                        DebugOutput.WriteLine("Service - Im_HttpGetRequestEvent - Found NOT the Device for communication, returning failure", 3);
                    }
                }
                finally	// use a finally block to ensure that the lock will be released
                {

                    // Release the reader lock

                    if (_deviceRWL.IsReaderLockHeld)
                        _deviceRWL.ReleaseReaderLock();
                }
            }
            catch (ApplicationException)
            {
                DebugOutput.WriteLine("Service - Im_HttpGetRequestEvent: Device reader lock timed out.", 3
                );
            }
            DebugOutput.WriteLine("Exiting Im_HttpGetRequestEvent method in Service.", 3);
        }
        #endregion
    }// End Class
}// End Namespace
