namespace CyvoNex
{
    using System;
    using Com.HP.App.HPToolkit.HPXML.LEDMObjects;
    using Com.HP.App.HPToolkit.HPXML.LEDMObjects.Eventing;
    using Com.HP.App.HPToolkit.HPStreams;
    using HPDebug;
    using HPServiceCommunicator;
    using System.Threading;
    using System.IO;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    public class HPLEDMDevice : HPDevice
    {
        private string _defaultLEDMCallBackPortNumber;
        private string _defaultLEDMCallBackURI;
        private string _defaultLEDMRetryDuration;

        private string _ledmSubscriptionURL = null;
        private string _ledmCurrentSubscriptionID = null;
        private Thread _ledmUsbListeningThread = null;
        private Hashtable _syncdClients = null;
        private AppDomain _usbInterruptDomain = null;

        public HPLEDMDevice(PRINTER_INFO EnumData, string IPAddressOfHost, string emulate, Hashtable syncdClients)
            : base(EnumData, IPAddressOfHost, emulate)
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: Constructor - Entering.", 3);

            // These defaults feed network subscription and its duplicate check. Changing them
            // makes existing device subscriptions stop matching, and new ones are created.
            _defaultLEDMCallBackPortNumber = "3911";
            _defaultLEDMCallBackURI = String.Empty;
            _defaultLEDMRetryDuration = "1800";

            _port = "8080";

            // Without EnumData the client table is not stored and the transport flag is not set.
            if (EnumData != null)  // otherwise, calling from characterizer
            {
                DebugOutput.WriteLine("HPLEDMDevice: Constructor - Enum Data isn't null, continue.", 3);

                if(_transportStruct != null)
                {
                    _transportStruct.LedmPrinter = true;
                }

                _syncdClients = syncdClients;

            }

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: Constructor - Exiting.", 3);
        }

        protected override Stream OpenUsbConnection(String portName)
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: OpenUsbConnection - Entering Method", 3);
            Stream usbStream = null;

            try
            {
                // The stream type depends on the process bitness.
                if(_is64bit)
                {
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: OpenUsbConnection - Creating LEDM USB stream (64-bit)",3);
                    usbStream = new CompositeStream64(portName);
                }
                else
                {
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: OpenUsbConnection - Creating LEDM USB stream (32-bit)", 3);
                    usbStream = new CompositeStream(portName);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: OpenUsbConnection - Exiting Method", 3);
            return usbStream;
        }

        /// <summary>
        /// The model, serial number and version must all be present for the gathering to count as
        /// done. A false result here never clears an earlier true _modelInfoGathered.
        /// </summary>
        protected override bool DoModelInfoGathering()
        {
            DebugOutput.WriteLine("HPLEDMDevice: DoModelInfoGathering({0}) - Entering Method", 3, this.PortName);

            // Sets acceptable values to null just in case we cannot get them.
            string model = null;

            // Send a get request to the correct url to get model name...
            // If you can't find the model name, respond with false.
            DeviceResponse response = GetRequest(new DeviceRequest(@"/DevMgmt/ProductConfigDyn.xml", null, null));
            if ((response != null) &&
                (response.ResponseCode != DeviceResponse.ResponseCodeEnum.DeviceError) &&
                (response.ResponseBuffer != null) &&
                response.ResponseBuffer.Length > 0)
            {
                try
                {
                    // Decoding as ASCII turns any byte above 0x7F into '?', so non-ASCII
                    // characters in names arrive altered.
                    ASCIIEncoding enc = new ASCIIEncoding();
                    StringReader strReader = new StringReader(enc.GetString(response.ResponseBuffer));
                    XmlTextReader xmlReader = new XmlTextReader(strReader);
                    // With the resolver cleared, DTDs or external entities in the device XML are
                    // not fetched.
                    xmlReader.XmlResolver = null;
                    XmlDocument itemsXml = new XmlDocument();

                    itemsXml.Load(xmlReader);

                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(itemsXml.NameTable);

                    nsmgr.AddNamespace("dd", "http://www.hp.com/schemas/imaging/con/dictionaries/1.0/");
                    nsmgr.AddNamespace("prdcfgdyn", "http://www.hp.com/schemas/imaging/con/ledm/productconfigdyn/2007/11/05");

                    XmlNodeList makeAndModelNodeList = itemsXml.DocumentElement.SelectNodes("/prdcfgdyn:ProductConfigDyn/prdcfgdyn:ProductInformation/dd:MakeAndModel", nsmgr);
                    XmlNodeList serialNumberNodeList = itemsXml.DocumentElement.SelectNodes("/prdcfgdyn:ProductConfigDyn/prdcfgdyn:ProductInformation/dd:SerialNumber", nsmgr);
                    XmlNodeList versionNodeList = itemsXml.DocumentElement.SelectNodes("/prdcfgdyn:ProductConfigDyn/prdcfgdyn:ProductInformation/dd:Version/dd:Date", nsmgr);

                    bool makeAndModelFound = false;
                    bool serialNumberFound = false;
                    bool versionFound = false;

                    if ((makeAndModelNodeList != null) && (makeAndModelNodeList.Count > 0))
                    {
                        model = makeAndModelNodeList[0].InnerXml;
                        makeAndModelFound = true;
                    }

                    if ((serialNumberNodeList != null) && (serialNumberNodeList.Count > 0))
                    {
                        // Serial number and version are written as soon as each is found, so a
                        // partial response still updates them.
                        _transportStruct.SerialNumber = serialNumberNodeList[0].InnerXml;
                        serialNumberFound = true;
                    }

                    if ((versionNodeList != null) && (versionNodeList.Count > 0))
                    {
                        _transportStruct.Version = versionNodeList[0].InnerXml;
                        versionFound = true;
                    }

                    if (makeAndModelFound && serialNumberFound && versionFound)
                    {
                        _modelInfoGathered = true;
                    }
                }
                catch (XmlException ex)
                {
                    DebugOutput.WriteLine("HPLEDMDevice: DoModelInfoGathering({0}) - Error in XML from device {1}", 3, this.PortName, ex.Message);
                }
            }

            // Sanity check...
            if (model != null)
            {
                DebugOutput.WriteLine("HPLEDMDevice: DoModelInfoGathering({0}) - ModelName is: {1}", 3, this.PortName, model);
            }
            if (_transportStruct.SerialNumber != null)
            {
                DebugOutput.WriteLine("HPLEDMDevice: DoModelInfoGathering({0}) - SerialNumber is: {1}", 3, PortName, _transportStruct.SerialNumber);
            }
            if (_transportStruct.Version != null)
            {
                DebugOutput.WriteLine("HPLEDMDevice: DoModelInfoGathering({0}) - Version is: {1}", 3, PortName, _transportStruct.Version);
            }

            // Set member variables accordingly.
            _transportStruct.ModelName = model;

            DebugOutput.WriteLine("HPLEDMDevice: DoModelInfoGathering({0}) - Exiting Method", 3, this.PortName);

            return _modelInfoGathered;
        }

        protected override string MACPing()
        {
            DebugOutput.WriteLine("HPLEDMDevice: MACPing({0}) - Entering Method", 3, this.PortName);

            string nodeMacAddress = null;

            DeviceResponse response = GetRequest(new DeviceRequest(@"/DevMgmt/IOConfigDyn.xml", null, null));

            if ((response != null) && (response.ResponseCode != DeviceResponse.ResponseCodeEnum.DeviceError) && (response.ResponseBuffer != null) && (response.ResponseBuffer.Length > 0))
            {
                try
                {
                    ASCIIEncoding enc = new ASCIIEncoding();
                    StringReader strReader = new StringReader(enc.GetString(response.ResponseBuffer));
                    XmlTextReader xmlReader = new XmlTextReader(strReader);
                    xmlReader.XmlResolver = null;
                    XmlDocument itemsXml = new XmlDocument();

                    itemsXml.Load(xmlReader);

                    XmlNodeList macAddressNodeList = null;
                    XmlNodeList ipAddressNodeList = null;

                    // The address list is cleared before parsing, so a failed parse leaves it null
                    // rather than stale.
                    _deviceAddressList = null;

                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(itemsXml.NameTable);

                    nsmgr.AddNamespace("dd", "http://www.hp.com/schemas/imaging/con/dictionaries/1.0/");
                    nsmgr.AddNamespace("dd2", "http://www.hp.com/schemas/imaging/con/dictionaries/2008/10/10");
                    nsmgr.AddNamespace("iocfgdyn", "http://www.hp.com/schemas/imaging/con/ledm/ioconfigdyn/2007/11/1");
                    macAddressNodeList = itemsXml.DocumentElement.SelectNodes("/iocfgdyn:IOConfigDyn/dd2:IOAdaptorConfig/dd2:NetworkAdaptorConfig/dd:HardwareAddress", nsmgr);
                    ipAddressNodeList = itemsXml.DocumentElement.SelectNodes("/iocfgdyn:IOConfigDyn/dd2:IOAdaptorConfig/dd2:NetworkAdaptorConfig/dd2:IPVersionConfig/dd2:IPConfig/dd:IPAddress", nsmgr);

                    // The array grows by one element per IP address, keeping document order across
                    // all adapters and IP versions.
                    foreach (XmlNode address in ipAddressNodeList)
                    {
                        string ip = address.InnerText;
                        DebugOutput.WriteLine("HPLEDMDevice.MACPing({0}): IP address from device: {1}", 3, this.PortName, ip);
                        if (_deviceAddressList == null)
                        {
                            _deviceAddressList = new String[1];
                        }
                        else
                        {
                            string[] newArray = new string[_deviceAddressList.Length];
                            Array.Copy(_deviceAddressList, newArray, _deviceAddressList.Length);
                            _deviceAddressList = new String[_deviceAddressList.Length + 1];
                            Array.Copy(newArray, _deviceAddressList, newArray.Length);
                        }
                        _deviceAddressList[_deviceAddressList.Length - 1] = ip;
                    }
                    // Only the first adapter's hardware address is returned. Null means the
                    // request failed or the device reported none.
                    if ((macAddressNodeList != null) && (macAddressNodeList.Count > 0))
                    {
                        nodeMacAddress = macAddressNodeList[0].InnerXml;
                    }
                }
                catch (XmlException ex)
                {
                    DebugOutput.WriteLine("HPLEDMDevice: MACPing({0}) - Error in reading XML from device: {1}", 3, this.PortName, ex.Message);
                }
            }

            DebugOutput.WriteLine("HPLEDMDevice: MACPing({0}) - Exiting Method", 3, this.PortName);
            return nodeMacAddress;
        }

    	public override bool USBPing()
    	{
            DeviceResponse response = GetRequest(new DeviceRequest(@"/DevMgmt/DiscoveryTree.xml", null, null));

            // Any non-error response with a body counts as reachable. Its contents are not
            // inspected.
            if ((response != null) && (response.ResponseCode != DeviceResponse.ResponseCodeEnum.DeviceError) && (response.ResponseBuffer != null) && (response.ResponseBuffer.Length > 0))
            {
                return true;
            }
            return false;
        }

   		public override bool ProcessEvents()
   		{
            DebugOutput.WriteLine("HPLEDMDevice: ProcessEvents({0}) - Entering Method", 3, this.PortName);

            ProcessEventTableAndSendKick();

            DebugOutput.WriteLine("HPLEDMDevice: ProcessEvents({0}) - Exiting Method", 3, this.PortName);
            return true;
    	}

        /// <summary>
        /// Processes the event table and compares aging stamps.  If the aging stamp is new, kick notification will be sent out.
        /// </summary>
        /// <returns>Response code of the device request.</returns>
        private DeviceResponse.ResponseCodeEnum ProcessEventTableAndSendKick()
        {
            DeviceResponse response = GetRequest(new DeviceRequest("/EventMgmt/EventTable.xml", null, null));
            // The response is dereferenced without a null check, so this relies on GetRequest
            // always returning an object. An empty or missing buffer on Success is treated as no
            // events, with no kick and no disconnect.
            if ((response.ResponseCode == DeviceResponse.ResponseCodeEnum.Success) && (response.ResponseBuffer != null) && (response.ResponseBuffer.Length > 0))
            {
                 // Parse errors are rethrown from ProcessLEDMEventTable and are not caught here. A
                 // malformed table aborts this pass before any aging stamp is compared or stored.
                 List <EventingPacket.SubPacket> outgoingPacket = this.ProcessLEDMEventTable(response.ResponseBuffer);
                 EventingPacket eventPacket = new EventingPacket(this.DeviceGUID, outgoingPacket);

                 if (IsAgingStampNew(eventPacket))
                 {
                     DebugOutput.WriteLine("HPLEDMDevice: ProcessEventTableAndSendKick - Found Matching devicethat triggered Kick: " + 
                                            this.InternalPrinterStruct.szPrinterName, 3);

                     // _syncdClients is only assigned when the constructor received EnumData. An
                     // instance built without it has a null table here.
                     foreach (ClientInfo client in this._syncdClients.Values)
                     {
                         ThreadPool.QueueUserWorkItem((client.KickNotificationFromService), eventPacket);
                     }
                 }
             }
            else if (response.ResponseCode == DeviceResponse.ResponseCodeEnum.DeviceError)
            {
                // Lost connection to device.
                this.FireConnectionChangeEvent(base._guid, ServiceCommunicator.ConnectionState.Disconnected);
            }

            return response.ResponseCode;
        }

        /// <summary>
        /// Compares aging stamps to see if it's new...
        /// </summary>
        /// <param name="eventPacket"></param>
        /// <returns></returns>
        private bool IsAgingStampNew(EventingPacket eventPacket)
        {
            int agingStampEpoch = 0;
            int agingStampCount = 0;
            string highestValue = null;

            // Search for highest value (and save the whole string for output later).
            foreach (EventingPacket.SubPacket subpacket in eventPacket.ListOfEvents)
            {
                string agingStamp = subpacket.AgingStamp;
                // A stamp without a '-' throws on parts[1], and a non-numeric part throws
                // FormatException. Neither is caught here, so the error reaches the caller of
                // ProcessEventTableAndSendKick.
                string[] parts = agingStamp.Split('-');
                int epoch = int.Parse(parts[0]);
                int count = int.Parse(parts[1]);
                if ((epoch > agingStampEpoch) || ((epoch == agingStampEpoch) && (count > agingStampCount)))
                {
                    agingStampEpoch = epoch;
                    agingStampCount = count;
                    highestValue = agingStamp;
                }
            }

            // Retrieve the previous value if there was one.
            String prevAgingStamp = this.GetPersistedAgingStamp();

            // If there was one, compare the last value to the highest new value.
            if (prevAgingStamp != null)
            {
                string[] parts = prevAgingStamp.Split('-');
                int prevEpoch = int.Parse(parts[0]);
                int prevCount = int.Parse(parts[1]);

                // If there left value is greater than the highest new value, we reset back to the right
                // value, and we actually fire a kick (this is if the user removes all the events).
                if (agingStampEpoch < prevEpoch)
                {
                    // NOTE: this should never happen since the value shouldn't ever decrease.

                    DebugOutput.WriteLine("HPLEDMDevice: IsAgingStampNew - Stored aging stamp value is greater than the highest value on the device.  Resetting stored valueto {0}", 3, highestValue);
                    SetPersistedAgingStamp(highestValue);
                    return true;
                }
                else if (agingStampEpoch == prevEpoch)
                {
                    if (agingStampCount > prevCount)
                    {
                        DebugOutput.WriteLine("HPLEDMDevice: IsAgingStampNew - Aging stamp is new: {0}", 3, highestValue);
                        SetPersistedAgingStamp(highestValue);
                        return true;
                    }
                }
                else
                {
                    DebugOutput.WriteLine("HPLEDMDevice: IsAgingStampNew - Aging stamp is new: {0}", 3, highestValue);
                    SetPersistedAgingStamp(highestValue);
                    return true;
                }

                return false;
            }

            DebugOutput.WriteLine("HPLEDMDevice: IsAgingStampNew - Aging stamp is new: {0}", 3, highestValue);
            SetPersistedAgingStamp(highestValue);
            return true;
        }

        /// <summary>
        /// Retrieves the stored aging stamp.
        /// </summary>
        /// <returns></returns>
        private string GetPersistedAgingStamp()
        {
            return AppUtilities.GetPersistedValue(this.PortName, "AgingStamp");
        }

        /// <summary>
        /// Stores an aging stamp.
        /// </summary>
        /// <param name="agingStamp"></param>
        private void SetPersistedAgingStamp(string agingStamp)
        {
            AppUtilities.SetPersistedValue(this.PortName, "AgingStamp", agingStamp);
        }

        /// <summary>
        /// This method converts a buffer received from Read Event Table command to Service Communicator Event Response Format...
        /// </summary>
        /// <param name="eventtablebuffer"></param>
        /// <returns></returns>
        private List<EventingPacket.SubPacket> ProcessLEDMEventTable(Byte[] eventtablebuffer)
        {
            HPDebug.DebugOutput.WriteLine("Service: ProcessLEDMEventTable - Entering Method.", 3);

            Type type = null;

            List<EventingPacket.SubPacket> outboundListOfSubpackets = new List<EventingPacket.SubPacket>();

            try
            {
                type = typeof(EventTable);
            }
            catch (Exception ex)
            {
                DebugOutput.WriteLine("Service: ProcessLEDMEventTable - Exception occurred while obtaining type for EventTable: {0}", 3, ex.Message);
            }

            try
            {
                XmlSerializer serializer = new XmlSerializer(type);
                MemoryStream tableStream = new MemoryStream(eventtablebuffer);
                XmlTextReader tableReader = new XmlTextReader(tableStream);
                // Significant whitespace is kept and line endings are normalized before
                // deserializing the table.
                tableReader.WhitespaceHandling = WhitespaceHandling.Significant;
                tableReader.Normalization = true;
                tableReader.XmlResolver = null;
                HPDebug.DebugOutput.WriteLine("Service: ProcessLEDMEventTable - Just Before Deserialize.", 3);
                EventTable eventTable = (EventTable)serializer.Deserialize(tableReader);
                if (eventTable.Event != null)
                {
                    foreach (Event evt in eventTable.Event)
                    {
                        string agingStamp = evt.AgingStamp;

                        Category eventCategory = evt.EventCategory;
                        // Map LEDM events to PML Events (that we already support)
                        ServiceCommunicator.EventTypes eventType = MapEventingType(eventCategory.ToString());
                        // Handle possible multi-payload in LEDM
                        Payload[] eventPayloadArray = evt.Payload;
                        // One subpacket is produced per payload, so an event with three payloads
                        // appears three times, each time with the same aging stamp and type.
                        foreach (Payload payload in eventPayloadArray)
                        {
                            string resourceUri = payload.ResourceURI;
                            string resourceType = payload.ResourceType;
                            EventingPacket.SubPacket sp = new EventingPacket.SubPacket(eventType, agingStamp, resourceUri, resourceType);
                            outboundListOfSubpackets.Add(sp);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string eventTableText = Encoding.UTF8.GetString(eventtablebuffer);
                DebugOutput.WriteLine("Service: ProcessLEDMEventTable - exception: {0}, event table: {1}", 1, ex.Message, eventTableText);
                throw ex;
            }

            HPDebug.DebugOutput.WriteLine("Service: ProcessLEDMEventTable - Exiting Method.", 3);

            return outboundListOfSubpackets;
        }
        /// <summary>
        /// Map event type from LEDM to PML terms, which is what rest of service uses
        /// </summary>
        /// <param name="incoming"></param>
        /// <returns></returns>
        private ServiceCommunicator.EventTypes MapEventingType(string incoming)
        {
            ServiceCommunicator.EventTypes retEventType = ServiceCommunicator.EventTypes.UNKNOWN;

            switch (incoming)
            {
                case "DeviceAlertTableChanged":
                    retEventType = ServiceCommunicator.EventTypes.DeviceAlertTableChanged;
                    break;
                case "DeviceEmailButtonEvent":
                    retEventType = ServiceCommunicator.EventTypes.DeviceEmailButtonEvent;
                    break;
                case "JobJobEvent":
                    retEventType = ServiceCommunicator.EventTypes.JobJobEvent;
                    break;
                case "DevicePowerUpEvent":
                    retEventType = ServiceCommunicator.EventTypes.DevicePowerUpEvent;
                    break;
                case "DeviceScanButtonEvent":
                    retEventType = ServiceCommunicator.EventTypes.DeviceScanButtonEvent;
                    break;
                default:
                    retEventType = ServiceCommunicator.EventTypes.UNKNOWN;
                    break;
            }

            return retEventType;
        }

        /// <summary>
        /// Any exception during registration is logged and reported as failure, never rethrown.
        /// </summary>
        private bool EventRegister()
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: EventRegister - Entering Method", 3);

            bool bSuccessful = false;
            try
            {
                // Registering the CyvoNex service
                string fileName = "CyvoNex";

                if (_connection == ConnectionType.USB)
                {
                    // The USB poller starts only after a subscription exists or has been found, so
                    // kicks are never polled without one.
                    bSuccessful = this.HandleUsbEventRegistration(fileName);
                    if (bSuccessful)
                    {
                        this.BeginUSBThreadListener();
                    }
                }
                else if ((_connection == ConnectionType.NETWORK) || (_connection == ConnectionType.WSD))
                {
                    // network printer.
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: EventRegister - Register Network Device", 3);
                    // On the network path, the UDP listener is hooked up even when the
                    // subscription fails. Unregistering it is done in UnregisterEventListener only
                    // after a successful removal.
                    bSuccessful = this.HandleNetworkEventRegistration(fileName);

                    // hook up with listener.
                    IUdpListener listener = UdpListener.Instance();
                    listener.RegisterUdpListener(this);
                }
            }
            catch (Exception ex)
            {
                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: EventRegister - Exception occurred: " + ex.Message, 3);
                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: EventRegister - Stack Trace: " + ex.StackTrace, 3);
            }
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: EventRegister - Exiting Method", 3);

            return bSuccessful;
        }

        private void BeginUSBThreadListener()
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: BeginUSBThreadListener - Entering Method", 3);
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: BeginUSBThreadListener -- Polling on this USB Port: {0}", 3, PortName);

            // A new poller is started only when there is no live listener thread. Repeated
            // registrations therefore do not stack threads; each start unloads the domain of a
            // poller that has ended and creates a fresh AppDomain.
            if (_ledmUsbListeningThread == null || (_ledmUsbListeningThread != null && !_ledmUsbListeningThread.IsAlive))
            {
                if (_ledmUsbListeningThread != null)
                {
                    AppDomain.Unload(_usbInterruptDomain);
                }

                //set up new domain to run on its own and host the thread listener
                _usbInterruptDomain = AppDomain.CreateDomain("usbInterruptDomain");
                _usbInterruptDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUsbInterruptDomain_UnhandledException);

                // The poller is created by type name from the entry assembly, so
                // InterruptEventPoller must live in the executable's assembly. PortName is passed
                // as its only constructor argument.
                InterruptEventPoller evtPoller = (InterruptEventPoller)_usbInterruptDomain.CreateInstanceAndUnwrap(
                                        System.Reflection.Assembly.GetEntryAssembly().FullName,
                                        typeof(InterruptEventPoller).FullName, false,
                                        0, null, new object[] { PortName }, null, null);   
             
                // The event is subscribed across the domain boundary, so UsbKickOccurred is
                // invoked through a remoting proxy back into this domain.
                evtPoller.LEDMUSBEventDelEvent += new InterruptEventPoller.LEDMUSBEventDel(this.UsbKickOccurred);
                _ledmUsbListeningThread = new Thread(evtPoller.PollForInterruptEvent);
                _ledmUsbListeningThread.Start();
                
            }

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: BeginUSBThreadListener - Exiting Method", 3);
        }

        /// <summary>
        /// If usb interrupt polling crashes, such as with an unhandled exception, then cleanup the appdomain
        /// This will allow recovery without bouncing the service
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnUsbInterruptDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: OnUsbInterruptDomain_UnhandledException() called: {0}", 3, ((Exception)e.ExceptionObject).Message);

            // Try unloading the appdomain if we can...
            this.TearDownLedmUsbListeningThread();
        }

        /// <summary>
        /// The return code of the table read decides whether the USB listener stays up. Any result
        /// other than DeviceError keeps kicks enabled, while DeviceError stops the poller and
        /// disables kicks until registration runs again.
        /// </summary>
        public void UsbKickOccurred()
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: UsbKickOccurred - Entering Method", 3);

            // Lets go find out what kicked us!!
            DeviceResponse.ResponseCodeEnum evtTableResponse = this.ProcessEventTableAndSendKick();
			if (evtTableResponse != DeviceResponse.ResponseCodeEnum.DeviceError)
			{
                this._canReceiveKickEvents = true;
			}
			else
			{
                // ok, lets get out; this runs on the poller thread, so another thread tears it down
                this._canReceiveKickEvents = false;                
                ThreadPool.QueueUserWorkItem(delegate { this.TearDownLedmUsbListeningThread(); });
			}

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: UsbKickOccurred - Exiting Method", 3);
        }

        /// <summary>
        /// pretty self explanitory
        /// </summary>
        private void TearDownLedmUsbListeningThread()
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: TearDownLedmUsbListeningThread - Entering Method", 3);

            // The thread is aborted and the domain unloaded only while the thread is still alive.
            // If the thread has already ended, _usbInterruptDomain is left loaded until the next
            // BeginUSBThreadListener unloads it.
            if (_ledmUsbListeningThread != null && _ledmUsbListeningThread.IsAlive)
            {
                try
                {
                    const int ABORT_CONSTANT = 0x2B;
                    // The abort comes before the unload so the poller stops running before its
                    // domain goes away. Any exception from either step is only logged, and
                    // _ledmUsbListeningThread may already be null when that happens.
                    _ledmUsbListeningThread.Abort(ABORT_CONSTANT);
                    _ledmUsbListeningThread = null;
                    AppDomain.Unload(_usbInterruptDomain);
                }
                catch (System.Exception ex)
                {
                    HPDebug.DebugOutput.WriteLine("CRAPPY: " + ex.Message, 3);
                }
            }
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: TearDownLedmUsbListeningThread - Exiting Method", 3);
        }

        private bool RemoveEventSubscription()
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RemoveEventSubscription - Entering Method", 3);
            bool bUnsubscribed = false;

            // A null URL means there is nothing to remove, which counts as success.
            if (_ledmSubscriptionURL != null)
            {
                try
                {
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RemoveEventSubscription - Active subscription full URL path :: {0}", 3, _ledmSubscriptionURL);
                    // Only the path of the stored URL is sent, so the host part, including the
                    // placeholder hosts built in IsAlreadySubscribed*, is never contacted.
                    Uri parseCurrentSubscriptionURL = new Uri(_ledmSubscriptionURL);
                    string subscriptionpath = parseCurrentSubscriptionURL.AbsolutePath;
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RemoveEventSubscription - Active subscription removing :: {0}", 3, subscriptionpath);

                    bUnsubscribed = RemoveEventSubscription(subscriptionpath);
                    if (bUnsubscribed == true)
                    {
                        this._ledmSubscriptionURL = null;
                    }
                }
                catch (Exception ex)
                {
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RemoveEventSubscription - Exception while parsing URL, {0}: {1}", 3, this._ledmSubscriptionURL, ex.Message);
                    this._ledmSubscriptionURL = null;
                }
            }
            else
            {
                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RemoveEventSubscription - No active subscriptions", 3);
                bUnsubscribed = true;
            }
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RemoveEventSubscription - Exiting Method", 3);

            return bUnsubscribed;
        }

        private bool HandleUsbEventRegistration(String fileName)
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleUsbEventRegistration - Entering Method", 3);

            // Registering via USB interface
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleUsbEventRegistration - Setup protocol and USB interface", 3);
            bool bSuccessful = false;
            ProtocolType protocol = ProtocolType.Hpp;
            string eventInterface = "FF#04#01";

            if (this.IsAlreadySubscribedToUsbDevice(protocol, eventInterface) == false)
            {
                string serviceCreatedEventSubscriptionUrl = this.EventSubscribeUsb(protocol, eventInterface, null, false);
                HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleUsbEventRegistration - After EventSubscribeUsb", 3);
                if (serviceCreatedEventSubscriptionUrl != null)
                {
                    _ledmSubscriptionURL = serviceCreatedEventSubscriptionUrl;
                    int nLastIndex = serviceCreatedEventSubscriptionUrl.LastIndexOf('/');
                    string subscriptionId = serviceCreatedEventSubscriptionUrl.Substring(nLastIndex);
                    this._ledmCurrentSubscriptionID = subscriptionId;
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleUsbEventRegistration - Subscription is OK! ID is: " + this._ledmCurrentSubscriptionID, 3);
                    bSuccessful = true;
                }
            }
            else
            {
                bSuccessful = true;
            }
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleUsbEventRegistration - Exiting Method", 3);

            return bSuccessful;
        }

        private bool HandleNetworkEventRegistration(String fileName)
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleNetworkEventRegistration - Entering Method", 3);

            bool bSuccessful = false;

            string callbackUrl = this._defaultLEDMCallBackURI;
            string callbackIp = this._ipAddressOfHost;
            string callbackPort = this._defaultLEDMCallBackPortNumber;
            ProtocolType protocol = ProtocolType.TcpIp;
            string retryDuration = this._defaultLEDMRetryDuration;

            if (this.IsAlreadySubscribedToNetworkDevice(callbackUrl, callbackIp, callbackPort, protocol, retryDuration) == false)
            {
                string serviceCreatedEventSubscriptionUrl = this.EventSubscribeNetwork(callbackUrl, callbackIp, callbackPort, protocol, null, retryDuration, false);
                if (serviceCreatedEventSubscriptionUrl != null)
                {
                    _ledmSubscriptionURL = serviceCreatedEventSubscriptionUrl;
                    // The same slicing as the USB path applies here, so the stored ID keeps its
                    // leading '/'.
                    int nLastIndex = serviceCreatedEventSubscriptionUrl.LastIndexOf('/');
                    string subscriptionId = serviceCreatedEventSubscriptionUrl.Substring(nLastIndex);
                    this._ledmCurrentSubscriptionID = subscriptionId;
                    HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleNetworkEventRegistration - Subscription is OK! ID is: " + this._ledmCurrentSubscriptionID, 3);
                    bSuccessful = true;
                }
            }
            else
            {
                bSuccessful = true;
            }
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: HandleNetworkEventRegistration - Exiting Method", 3);

            return bSuccessful;
        }

        /// <summary>
        /// With a stored URL, only that one subscription is checked. Without one, the device's
        /// whole subscription list is scanned, and the first entry with the same protocol and
        /// interface is adopted. Either way, a disconnected device returns false.
        /// </summary>
        private bool IsAlreadySubscribedToUsbDevice(ProtocolType protocol, string usbInterface)
        {
            if (this.IsDeviceConnected == true)
            {
                if (_ledmSubscriptionURL != null)
                {
                    Uri parseCurrentSubscriptionURL = new Uri(_ledmSubscriptionURL);

                    DeviceRequest request = new DeviceRequest(parseCurrentSubscriptionURL.AbsolutePath, null, null);
                    DeviceResponse response = this.GetRequest(request);

                    if ((response.ResponseCode == DeviceResponse.ResponseCodeEnum.Success) && (response.ResponseBuffer != null))
                    {
                        hpLedmEventSubscribe subscription = new hpLedmEventSubscribe(response.ResponseBuffer, typeof(EventSubscription));

                        if ((subscription.ProtocolType == protocol) && (subscription.UsbInterface.Equals(usbInterface)))
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    DeviceRequest request = new DeviceRequest(@"/EventMgmt/SubscriptionList.xml", null, null);
                    DeviceResponse response = this.GetRequest(request);
                    if ((response.ResponseCode == DeviceResponse.ResponseCodeEnum.Success) && (response.ResponseBuffer != null))
                    {
                        hpLedmEventSubscribe subscription = new hpLedmEventSubscribe(response.ResponseBuffer, typeof(SubscriptionList));

                        if (subscription.SubscriptionList != null)
                        {
                            foreach (EventSubscription id in subscription.SubscriptionList)
                            {
                                Hashtable currentSubscription = subscription.GetSubscription(id.SubscriptionId);
                                if (currentSubscription != null)
                                {
                                    ProtocolType currentProtocol = (ProtocolType)currentSubscription["ProtocolType"];
                                    string currentUsbInterface = (string)currentSubscription["UsbInterface"];

                                    if ((currentProtocol == protocol) && (currentUsbInterface.Equals(usbInterface)))
                                    {
                                        // The host in this rebuilt URL is never contacted, because
                                        // only its AbsolutePath is used later.
                                        _ledmSubscriptionURL = "http://FF0401/EventMgmt/SubscriptionList.xml/" + id.SubscriptionId;
                                        return true;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A match needs the same protocol, callback IP, relative URL, port and retry duration. Any
        /// difference, for example a changed host IP, leads to a new subscription.
        /// </summary>
        private bool IsAlreadySubscribedToNetworkDevice(string callBackUrl, string callBackIpAddr, string callBackNetworkPortNum, ProtocolType protocol, string durationTime)
        {
            if (IsDeviceConnected == true)
            {
                if (_ledmSubscriptionURL != null)
                {
                    Uri parseCurrentSubscriptionURL = new Uri(_ledmSubscriptionURL);

                    DeviceRequest request = new DeviceRequest(parseCurrentSubscriptionURL.AbsolutePath, null, null);
                    DeviceResponse response = this.GetRequest(request);

                    if ((response.ResponseCode == DeviceResponse.ResponseCodeEnum.Success) && (response.ResponseBuffer != null))
                    {
                        hpLedmEventSubscribe subscription = new hpLedmEventSubscribe(response.ResponseBuffer, typeof(EventSubscription));

                        if (subscription.ProtocolType == protocol)
                        {
                            if ((subscription.IpAddress != null) && (subscription.IpAddress.Equals(callBackIpAddr)))
                            {
                                if ((subscription.ClientRelativeUrl.Equals(callBackUrl)) && (subscription.ClientPort.Equals(callBackNetworkPortNum)) && (subscription.RetryDuration.Equals(durationTime)))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    DeviceRequest request = new DeviceRequest(@"/EventMgmt/SubscriptionList.xml", null, null);
                    DeviceResponse response = this.GetRequest(request);
                    if ((response.ResponseCode == DeviceResponse.ResponseCodeEnum.Success) && (response.ResponseBuffer != null))
                    {
                        hpLedmEventSubscribe subscription = new hpLedmEventSubscribe(response.ResponseBuffer, typeof(SubscriptionList));

                        if (subscription.SubscriptionList != null)
                        {
                            foreach (EventSubscription id in subscription.SubscriptionList)
                            {
                                Hashtable currentSubscription = subscription.GetSubscription(id.SubscriptionId);
                                if (currentSubscription != null)
                                {
                                    ProtocolType currentProtocol = (ProtocolType)currentSubscription["ProtocolType"];
                                    string currentClientPort = (string)currentSubscription["ClientPort"];
                                    string currentClientRelativeUrl = (string)currentSubscription["ClientRelativeUrl"];
                                    string currentIpAddress = (string)currentSubscription["IpAddress"];
                                    string currentRetryDuration = (string)currentSubscription["RetryDuration"];

                                    if ((currentProtocol == protocol) && (currentIpAddress != null) && (currentIpAddress.Equals(callBackIpAddr)))
                                    {
                                        if ((currentClientRelativeUrl.Equals(callBackUrl)) && (currentClientPort.Equals(callBackNetworkPortNum)) && (currentRetryDuration.Equals(durationTime)))
                                        {
                                            // The rebuilt URL uses the callback IP and port as
                                            // host. Only its path matters to later calls.
                                            this._ledmSubscriptionURL = "http://" + currentIpAddress + ":" + currentClientPort + "/EventMgmt/SubscriptionList.xml/" + id.SubscriptionId;
                                            return true;
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Registration is attempted on every call, with no check of _isRegisteredForEvents.
        /// Duplicate subscriptions are avoided only through the IsAlreadySubscribed* checks.
        /// </summary>
        public override bool RegisterEventListener()
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RegisterEventListener - Entering Method", 3);
            bool bSuccessful = false;

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RegisterEventListener - Printer is not currently registered", 3);
            bSuccessful = this.EventRegister();
            if (bSuccessful == true)
            {
                this._isRegisteredForEvents = true;
            }
            else
            {
                this._isRegisteredForEvents = false;
            }

            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: RegisterEventListener - Exiting Method", 3);

            return bSuccessful;
        }

        /// <summary>
        /// The listener is torn down only when the subscription was removed. On failure the device
        /// stays marked as registered, and the thread or UDP hook stays active.
        /// </summary>
        public override bool UnregisterEventListener()
        {
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: UnregisterEventListener - Entering Method", 3);
            bool bSuccessful = false;

            if (this._isRegisteredForEvents == true)
            {
                bSuccessful = this.RemoveEventSubscription();

                if (bSuccessful == true)
                {                    
                    this._isRegisteredForEvents = false;
                }

                if (this._isRegisteredForEvents == false)
                {
                    if (_connection == ConnectionType.USB)
                    {  
                        HPDebug.DebugOutput.WriteLine("HPLEDMDevice: UnregisterEventListener - Unregister USB Device", 3);
                        
                        // kill the thread
                        this.TearDownLedmUsbListeningThread();
                    }
                    else if ((_connection == ConnectionType.NETWORK) || (_connection == ConnectionType.WSD))
                    {
                        // network printer..
                        HPDebug.DebugOutput.WriteLine("HPLEDMDevice: UnregisterEventListener - Unregister Network Device", 3);

                        // hook down with listener
                        IUdpListener listener = UdpListener.Instance();
                        listener.UnregisterUdpListener(this);
                    }
                }
            }
            else
            {
                // Unregistering a device that is not registered is a no-op success.
                bSuccessful = true;
            }
            HPDebug.DebugOutput.WriteLine("HPLEDMDevice: UnregisterEventListener - Exiting Method", 3);

            return bSuccessful;
        }

        #region Eventing Methods

        private enum SetType
        {
            New = 0,
            Change,
            Remove
        }

        /// <summary>
        /// Each read issues a fresh request to the device, so every access costs a round trip. The
        /// result is null when the device errors or returns nothing.
        /// </summary>
        private hpLedmEventCapabilities EventCapabilities
        {
            get
            {
                DeviceRequest request = new DeviceRequest(@"/EventMgmt/EventCapabilities.xml", null, null);
                DeviceResponse response = this.GetRequest(request);

                if ((response != null) && (response.ResponseCode != DeviceResponse.ResponseCodeEnum.DeviceError) &&
                    (response.ResponseBuffer != null) && (response.ResponseBuffer.Length > 0))
                {
                    return new hpLedmEventCapabilities(response.ResponseBuffer);
                }

                return null;
            }
        }

        /// <summary>
        /// This dereferences the capabilities without a null check, so an unreachable device makes
        /// this property throw.
        /// </summary>
        public bool IsEventSubscribeListSupported
        {
            get
            {
                hpLedmEventCapabilities eventCapabilities = this.EventCapabilities;
                return eventCapabilities.IsEventSubscribeListSupported;
            }
        }

        /// <summary>
        /// This method is used to subscribe to event listening via USB interface. Service Discovery Template
        /// specifies the USB URL as the of for FF#04#01 so if the device knows your service URL using this interface
        /// it can notify events specified.
        /// An event list may be specified. If the list is null, the event list is reset to the empty set. So,
        /// based on whether you need to later call the EventSubscribe(..) method, make sure you pass an empty event
        /// list or null event list based on what you want to acomplish.
        /// </summary>
        /// <param name="protocol">protocol type either 2 (USB protocol) or 3 (USB File Protocol)</param>
        /// <param name="usbInterface">the USB interface FF#04#01 for this usage</param>
        /// <param name="eventList">The list of events this subscription must be interested in. If passed in null, then
        ///to signal that you are interested in all of the events supported by the device, but not the ones that are not supported. For e.g.
        ///say you are passing in a LedmEventObjectList with
        ///event_list.Add(LedmEventObjectList.Category.AlertAdded). Assume that AlertRemoved is not supported by the device, but
        ///JobEvent is supported. In this case
        ///the subscription will subscribe for JobEvent together with AlertAdded</param>
        /// <param name="persist">determine whether new subscription should be permanently attached to local persisted storage</param>
        /// <returns>the Uri of the subscription (for e.g. "http://FF0401/EventMgmt/SubscriptionList.xml/008"</returns>
        /// <exception cref="NotSupportedException">if the protocolType is not 2 or 3</exception>
        /// <exception cref="NotSupportedException">if event passed in the list is not supported by the device</exception>
        public string EventSubscribeUsb(ProtocolType protocol, string usbInterface, EventList eventList, bool persist)
        {
            if ((protocol != ProtocolType.Usb) && (protocol != ProtocolType.Hpp))
            {
                throw new NotSupportedException(string.Format("ProtocolType requested is {0}, but you are subscribing using the USB method", protocol.ToString()));
            }

            String eventSubscriptionUrl;
            hpLedmEventCapabilities eventCapabilities = this.EventCapabilities;

            // The capabilities are fetched before the null-list branch, even though only the list
            // branch uses them. A null capabilities object throws only on that branch.
            if (eventList == null)
            {
                eventSubscriptionUrl = this.EventSubscribe(@"/EventMgmt/SubscriptionList.xml", null, null, null, usbInterface, protocol, eventList, null, persist, SetType.New);
            }
            else
            {
                // A device that reports no supported-event list rejects any explicit event list
                // with InvalidOperationException rather than NotSupportedException.
                if (eventCapabilities.SupportedEventList != null)
                {
                    foreach (Category category in eventList.EventCategory)
                    {
                        if (!this.IsEventSupportedByDevice(category))
                        {
                            throw new NotSupportedException(string.Format("LedmXmlObjectManager.EventSubscribe(): Event {0} is not supported by the device", category.ToString()));
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException("EventList is not supported by the device, please call IsEventSubscribeListSupported and determine if the EventList first");
                }

                eventSubscriptionUrl = this.EventSubscribe(@"/EventMgmt/SubscriptionList.xml", null, null, null, usbInterface, protocol, eventList, null, persist, SetType.New);
            }

            return eventSubscriptionUrl;
        }

        /// <summary>
        /// This method is used to subscribe to event listening via TCP/IP or UDP interface. Service Discovery Template
        /// specifies the USB URL as the of for FF#04#01.
        /// An event list may be specified. If the list is null, the event list is reset to the empty set. So,
        /// based on whether you need to later call the EventSubscribe(..) method, make sure you pass an empty event
        /// list or null event list based on what you want to acomplish.
        /// <param name="callbackUrl">(for e.g. "/EventMgmt/LedmEvents"), which is not the full path (for TCP/IP only).
        /// Generally,if your service runs on the same machine
        /// as your client, then you should pass the same value for the port of the TCP/IP server, but we want to decouple
        /// from LEDM device discovery service. So we are leaving it up to the clients to deceide what value to pass.</param>
        /// <param name="callbackIpAddress">the IP address of the callback URL (for TCP/IP)</param>
        /// <param name="callbackPort">the port of the TCP/IP service </param>
        /// <param name="protocol">UDP/TCP (ProtocolType.Udp or ProtocolType.TcpIp)</param>
        /// <param name="eventList">The list of events this subscription must be interested in. If passed in null, then
        ///to signal that you are interested in all of the events supported by the device, but not the ones that are not supported. For e.g.
        ///say you are passing in a LedmEventObjectList with
        ///event_list.Add(LedmEventObjectList.Category.AlertAdded). Assume that AlertRemoved is not supported by the device, but
        ///JobEvent is supported. In this case
        ///the subscription will subscribe for JobEvent together with AlertAdded</param>
        /// <param name="retry">Retry duration in seconds -- 
        /// Callback Retry Duration. This defines the amount of time, in seconds, during which the device will attempt to deliver
        /// events pertaining to this subscription, after which if the delivery fails, the subscription will be discarded. If delivery
        /// for that subscription succeeds before that time elapses, the counter restarts. For example, assume that retry is 5 seconds.
        /// Then the device tries to
        /// deliver at t=0, the device says "hey -- I'd like to deliver event E1, can you take it", at t=0+3 seconds, the client doesn't
        /// respond, at t=0+5.001 seconds, the device tries again, at this time it will give up, and discard the subscription.</param>
        /// <param name="persist">determine whether new subscription should be permanently attached to local persisted storage</param>
        /// <returns>the Uri of the subscription (for e.g. "http://FF0401/EventMgmt/SubscriptionList.xml/008"</returns>
        /// <exception cref="NotSupportedException">if the protocolType is not 0 or 1</exception>
        /// <exception cref="NotSupportedException">if event passed in the list is not supported by the device</exception>
        /// </summary>
        public string EventSubscribeNetwork(String callbackUrl, String callbackIpAddress, String callbackPort, ProtocolType protocol, EventList eventList, String retry, bool persist)
        {
            // Only TCP/IP and UDP are refused on a USB connection. Other protocol values pass this
            // check unchanged.
            if ((protocol == ProtocolType.TcpIp) || (protocol == ProtocolType.Udp))
            {
                if (_connection == ConnectionType.USB)
                {
                    throw new NotSupportedException(string.Format("ProtocolType requested is {0}, but the device is directly connected via USB", protocol.ToString()));
                }
            }

            String eventSubscriptionUrl;
            hpLedmEventCapabilities eventCapabilities = EventCapabilities;

            if (eventList == null)
            {
                eventSubscriptionUrl = EventSubscribe(@"/EventMgmt/SubscriptionList.xml", callbackUrl, callbackIpAddress, callbackPort, null, protocol, eventList, retry, persist, SetType.New);
            }
            else
            {
                if (eventCapabilities.SupportedEventList != null)
                {
                    foreach (Category category in eventList.EventCategory)
                    {
                        if (!IsEventSupportedByDevice(category))
                        {
                            throw new NotSupportedException(string.Format("LedmXmlObjectManager.EventSubscribe(): Event {0} is not supported by the device", category.ToString()));
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException("EventList is not supported by the device, please call IsEventSubscribeListSupported and determine if the EventList first");
                }

                eventSubscriptionUrl = EventSubscribe(@"/EventMgmt/SubscriptionList.xml", callbackUrl, callbackIpAddress, callbackPort, null, protocol, eventList, retry, persist, SetType.New);
            }

            return eventSubscriptionUrl;
        }

        /// <summary>
        /// Determine whether the event requested is supported by the device
        /// </summary>
        /// <param name="requestedEvent">the event on which one wants to know if it is supported</param>
        /// <returns>true if the event is supported, false otherwise</returns>
        private bool IsEventSupportedByDevice(Category requestedEvent)
        {
            hpLedmEventCapabilities eventCapabilities = EventCapabilities;
            Category[] supportedEventList = eventCapabilities.SupportedEventList;

            if (supportedEventList != null)
            {
                foreach (Category supportedEvent in supportedEventList)
                {
                    if (supportedEvent == requestedEvent)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void UpdateEventSubscriptionUsb(String subscriptionUrl, String usbInterface, ProtocolType protocol, EventList eventList, String retry, bool persist)
        {
            EventSubscribe(subscriptionUrl, null, null, null, usbInterface, protocol, eventList, retry, persist, SetType.Change);
        }

        private void UpdateEventSubscriptionNetwork(String subscriptionUrl, String callbackUrl, String callbackIpAddress, String callbackPort, ProtocolType protocol, EventList eventList, String retry, bool persist)
        {
            EventSubscribe(subscriptionUrl, callbackUrl, callbackIpAddress, callbackPort, null, protocol, eventList, retry, persist, SetType.Change);
        }

        /// <summary>
        /// DeviceError counts as success here, as does a device that is not connected. The caller
        /// then clears its stored subscription URL even though no delete reached the device.
        /// </summary>
        private bool RemoveEventSubscription(String subscriptionUrl)
        {
            bool bRet = false;

            if (this.IsDeviceConnected)
            {
                DeviceRequest request = new DeviceRequest(subscriptionUrl, null, null);
                DeviceResponse response = DeleteRequest(request);

                if ((response != null) && ((response.ResponseCode == DeviceResponse.ResponseCodeEnum.Success) || (response.ResponseCode == DeviceResponse.ResponseCodeEnum.DeviceError)))
                {
                    bRet = true;
                }
            }
            else
            {
                bRet = true;
            }

            return bRet;
        }

        /// <summary>
        /// New subscriptions are POSTed and changes are PUT. The subscription URL is taken from the
        /// response's Location, so a response without one yields null, which the callers treat as
        /// failure.
        /// </summary>
        private String EventSubscribe(String subscriptionUrl, String callbackUrl, String callbackIpAddress, String callbackPort, String usbInterface, ProtocolType protocol, EventList eventList, String retry, bool persist, SetType setType)
        {
            hpLedmEventSubscribe ledmSubscribeObj = new hpLedmEventSubscribe();

            // An update leaves ProtocolTypeSupported false and sets no protocol, so the protocol
            // of an existing subscription is not sent on change.
            if (setType == SetType.Change)
            {
                // indicate this is an UPDATE.
                ledmSubscribeObj.ProtocolTypeSupported = false;
            }
            else
            {
                // indicate this is a NEW subscription...
                ledmSubscribeObj.ProtocolTypeSupported = true;
                ledmSubscribeObj.ProtocolType = protocol;
            }

            ledmSubscribeObj.UsbInterface = usbInterface;
            ledmSubscribeObj.IpAddress = callbackIpAddress;
            ledmSubscribeObj.ClientRelativeUrl = callbackUrl;
            ledmSubscribeObj.ClientPort = callbackPort;

            ledmSubscribeObj.RetryDuration = retry;
            ledmSubscribeObj.PersistSubscription = persist;

            // A null list leaves Events unset, which in the doc comments above stands for all
            // events the device supports.
            if (eventList != null)
            {
                ledmSubscribeObj.Events = eventList.EventCategory;
            }

            DeviceResponse response = null;

            if (setType == SetType.Change)
            {
                DeviceRequest request = new DeviceRequest(subscriptionUrl, ledmSubscribeObj.ExtractXmlData(), null);
                response = PutRequest(request);
            }
            else if (setType == SetType.New)
            {
                DeviceRequest request = new DeviceRequest(subscriptionUrl, ledmSubscribeObj.ExtractXmlData(), null);
                response = PostRequest(request);
            }

            if (response != null)
            {
                return response.Location;
            }

            return null;
        }

        #endregion
    }
}
