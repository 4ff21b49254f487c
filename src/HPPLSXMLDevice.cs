/*
 * Specializes HPDevice for devices that serve plain XML pages, reached over the network on port 80
 * or over USB. OpenUsbConnection picks the USB stream type from the port name. Each query method
 * calls GetRequest for a fixed page, decodes the bytes as ASCII, parses them with XmlDocument and
 * uses the first matching element. DoModelInfoGathering and MACPing read product_information.xml
 * and fill the inherited _transportStruct and _deviceAddressList; ProcessEvents reads alerts.xml;
 * USBPing only checks for a usable reply. The event listener methods register nothing and only
 * report state.
 */
using System;
using System.IO;
using System.Xml;
using HPDebug;
using System.Text;
using Com.HP.App.HPToolkit.HPStreams;
using HPServiceCommunicator;
	
	
namespace CyvoNex
{
	public class HPPLSXMLDevice : HPDevice
	{
		#region Constructor

		public HPPLSXMLDevice(PRINTER_INFO EnumData, string IPAddressOfHost, string emulate)
			:base(EnumData, IPAddressOfHost, emulate)
		{
			DebugOutput.WriteLine("HPPLSXMLDevice: Constructor - Entering.", 3);
            // Set after the base constructor has run, so it replaces any port the base assigned.
            this._port = "80";

			if (EnumData != null)
			{
				DebugOutput.WriteLine("HPPLSXMLDevice: Constructor - Enum Data isn't null continue.", 3);
				// LedmPrinter is cleared only when enum data was supplied and the base created a
				// transport struct.
				if (_transportStruct != null)
				{
					this._transportStruct.LedmPrinter = false;
				}
			}
			DebugOutput.WriteLine("HPPLSXMLDevice: Constructor - Exiting.", 3);
		}
		#endregion Constructor
		
		#region Protected Methods

        protected override Stream OpenUsbConnection(string portName)
        {
            DebugOutput.WriteLine("HPPLSXMLDevice: OpenUsbConnection - Entering Method", 3);
            
            Stream USBConnection = null;

            // Port names beginning with DOT4 get a Dot4Stream; every other name is opened as a
            // legacy USB composite stream.
            if (portName.StartsWith("DOT4"))
            {
                try
                {
                    DebugOutput.WriteLine("HPPLSXMLDevice: OpenUsbConnection - Creating DOT4 stream", 3);
                    USBConnection = new Dot4Stream(portName, -1, "HP-DC-WEB", false);
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            else //Legacy
            {
                try
                {
		            DebugOutput.WriteLine("HPPLSXMLDevice: OpenUsbConnection - Creating Legacy USB stream", 3);
                    USBConnection = new LegacyCompositeStream(portName);
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            DebugOutput.WriteLine("HPPLSXMLDevice: OpenUsbConnection - Exiting Method", 3);
            return USBConnection;
        }
		
		protected override bool DoModelInfoGathering()
        {
            DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: DoModelInfoGathering({0}) - Entering Method", this.PortName), 3);

            string modelName = null;

            DeviceResponse response = this.GetRequest(new DeviceRequest("/hp/device/product_information.xml"));

            // A null response, a DeviceError code or an empty buffer skips parsing. The method
            // then writes a null ModelName and returns _modelInfoGathered unchanged.
            if (response != null && response.ResponseCode != DeviceResponse.ResponseCodeEnum.DeviceError && response.ResponseBuffer != null && response.ResponseBuffer.Length > 0)
            {
                try
                {
                    ASCIIEncoding enc = new ASCIIEncoding();
                    StringReader sr = new StringReader(enc.GetString(response.ResponseBuffer));
                    XmlTextReader xmlText = new XmlTextReader(sr);
                    // A null resolver stops the parser from fetching external DTDs or entities
                    // that the device's XML refers to.
                    xmlText.XmlResolver = null;
                    XmlDocument doc = new XmlDocument();
                    doc.Load(xmlText);

                    XmlNodeList nameList = doc.GetElementsByTagName("ProductName");
                    XmlNodeList serialList = doc.GetElementsByTagName("ProductSerialNumber");
                    XmlNodeList versionList = doc.GetElementsByTagName("FirmwareDatecode");
                    bool foundName = false;
                    bool foundSerial = false;
                    bool foundVersion = false;

                    if (nameList != null && nameList.Count > 0)
                    {
                        // Only the first element with each name is used, and InnerXml keeps any
                        // markup nested inside it.
                        modelName = nameList[0].InnerXml;
                        foundName = true;
                    }

                    if (serialList != null && serialList.Count > 0)
                    {
                        // Serial and version are written only when they are found, so earlier
                        // values survive a missing element. ModelName, set below, is overwritten
                        // on every call, with null when it is absent.
                        this._transportStruct.SerialNumber = serialList[0].InnerXml;
                        foundSerial = true;
                    }

                    if (versionList != null && versionList.Count > 0)
                    {
                        this._transportStruct.Version = versionList[0].InnerXml;
                        foundVersion = true;
                    }

                    // The flag is raised only when all three values were found. It is never
                    // cleared here, so a true from an earlier call stays true.
                    if (foundName && foundSerial && foundVersion)
                    {
                        this._modelInfoGathered = true;
                    }
                }
                catch (XmlException ex)
                {
                    // Load is the step that throws, so none of the values above were assigned; the
                    // method continues as if no element were found.
                    DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: DoModelInfoGathering({0}) - Error in XML from device {1}", this.PortName, ex.Message), 3);
                }
            }

            if (modelName != null)
            {
                DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: DoModelInfoGathering({0}) - ModelName is: {1}", this.PortName, modelName), 3);
            }

            if (this._transportStruct.SerialNumber != null)
            {
                DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: DoModelInfoGathering({0}) - SerialNumber is: {1}", this.PortName, this._transportStruct.SerialNumber), 3);
            }

            if (this._transportStruct.Version != null)
            {
                DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: DoModelInfoGathering({0}) - Version is: {1}", this.PortName, this._transportStruct.Version), 3);
            }

            this._transportStruct.ModelName = modelName;
            DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: DoModelInfoGathering({0}) - Exiting Method", this.PortName), 3);

            return this._modelInfoGathered;
        }

        protected override string MACPing()
        {
            DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: MACPing({0}) - Entering Method", this.PortName), 3);

            string macAddress = null;

            // Fetches the same page as DoModelInfoGathering, but each method sends its own
            // request.
            DeviceResponse response = this.GetRequest(new DeviceRequest("/hp/device/product_information.xml"));

            if (response != null && response.ResponseCode != DeviceResponse.ResponseCodeEnum.DeviceError && response.ResponseBuffer != null && response.ResponseBuffer.Length > 0)
            {
                try
                {
                    ASCIIEncoding enc = new ASCIIEncoding();
                    StringReader sr = new StringReader(enc.GetString(response.ResponseBuffer));
                    XmlTextReader xmlText = new XmlTextReader(sr);
                    xmlText.XmlResolver = null;
                    XmlDocument doc = new XmlDocument();
                    doc.Load(xmlText);

                    XmlNodeList addressList = null;
                    XmlNodeList addressList6 = null;
                    // The reset happens only after Load succeeds. A failed request or malformed
                    // XML therefore leaves the previous address list untouched; otherwise the list
                    // is rebuilt from this response alone.
                    this._deviceAddressList = null;

                    #region IPv4Address
                    addressList = doc.GetElementsByTagName("IPAddress");
                    if (addressList != null && addressList.Count > 0)
                    {
                        string tempValue = addressList[0].InnerText;
                        // Empty text is skipped, so no blank entry is added to the list.
                        if (tempValue != null && !tempValue.Equals(string.Empty))
                        {
                            DebugOutput.WriteLine(string.Format("HPPLSXMLDevice.MACPing({0}): IP address from device: {1}", this.PortName, tempValue), 3);
                            // Grows the array by one: copy it to a temporary, allocate Length + 1,
                            // copy back, then fill the last slot. Example: with IPv4 A and IPv6 B
                            // both present the list becomes {A, B}; with only B it is {B}; with
                            // neither it stays null.
                            if (this._deviceAddressList == null)
                            {
                                this._deviceAddressList = new string[1];
                            }
                            else
                            {
                                string[] previousList = new string[this._deviceAddressList.Length];
                                Array.Copy(this._deviceAddressList, previousList, this._deviceAddressList.Length);
                                this._deviceAddressList = new string[this._deviceAddressList.Length + 1];
                                Array.Copy(previousList, this._deviceAddressList, previousList.Length);
                            }
                            this._deviceAddressList[this._deviceAddressList.Length - 1] = tempValue;
                        }
                    }
                    #endregion IPv4Address

                    #region IPv6Address
                    addressList6 = doc.GetElementsByTagName("IPv6Address");
                    if (addressList6 != null && addressList6.Count > 0)
                    {
                        string tempValue6 = addressList6[0].InnerText;
                        if (tempValue6 != null && !tempValue6.Equals(string.Empty))
                        {
                            DebugOutput.WriteLine(string.Format("HPPLSXMLDevice.MACPing({0}): IP address from device: {1}", this.PortName, tempValue6), 3);
                            if (this._deviceAddressList == null)
                            {
                                this._deviceAddressList = new string[1];
                            }
                            else
                            {
                                string[] previousList6 = new string[this._deviceAddressList.Length];
                                Array.Copy(this._deviceAddressList, previousList6, this._deviceAddressList.Length);
                                this._deviceAddressList = new string[this._deviceAddressList.Length + 1];
                                Array.Copy(previousList6, this._deviceAddressList, previousList6.Length);
                            }
                            this._deviceAddressList[this._deviceAddressList.Length - 1] = tempValue6;
                        }
                    }
                    #endregion IPv6Address

                    #region HardwareAddress
                    // The return value is the InnerXml of the first HardwareAddress, or null when
                    // that element is absent or parsing failed.
                    addressList = doc.GetElementsByTagName("HardwareAddress");
                    if (addressList != null && addressList.Count > 0)
                    {
                        macAddress = addressList[0].InnerXml;
                    }
                    #endregion HardwareAddress
                }
                catch (XmlException ex)
                {
                    DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: MACPing({0}) - Error in reading XML from device: {1}", this.PortName, ex.Message), 3);
                }
            }

            DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: MACPing({0}) - Exiting Method", this.PortName), 3);
            return macAddress;
        }

        /// <summary>
        /// Any non-empty, non-error reply counts as success; the content is not parsed, so
        /// malformed XML still returns true.
        /// </summary>
        public override bool USBPing()
        {
            DeviceResponse response = this.GetRequest(new DeviceRequest("/hp/device/product_information.xml"));
            if (response != null && response.ResponseCode != DeviceResponse.ResponseCodeEnum.DeviceError && response.ResponseBuffer != null && response.ResponseBuffer.Length > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override bool ProcessEvents()
        {
            DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: ProcessEvents({0}) - Entering Method", this.PortName), 3);

            // Returns true only when alerts.xml parses and the Code child of its first Status
            // element holds something other than -19928, which the log text calls ready. A bad
            // response, malformed XML or a missing Status or Code all return false.
            DeviceResponse response = this.GetRequest(new DeviceRequest("/hp/device/alerts.xml"));
            
            bool fireEvent = false;

            if (response != null && response.ResponseCode != DeviceResponse.ResponseCodeEnum.DeviceError && response.ResponseBuffer != null && response.ResponseBuffer.Length > 0)
            {
                try
                {
                    ASCIIEncoding enc = new ASCIIEncoding();
                    StringReader sr = new StringReader(enc.GetString(response.ResponseBuffer));
                    XmlTextReader xmlText = new XmlTextReader(sr);
                    xmlText.XmlResolver = null;
                    XmlDocument doc = new XmlDocument();
                    doc.Load(xmlText);

                    XmlNodeList statusList = doc.GetElementsByTagName("Status");

                    if (statusList != null && statusList.Count > 0)
                    {
                        DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: ProcessEvents({0}) - Status nodes are present", this.PortName), 3);
                        //Grab first node in list
                        XmlNode curStatus = statusList[0].SelectSingleNode("Code");

                        if (curStatus != null)
                        {
                            DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: ProcessEvents({0}) - First code node is present", this.PortName), 3);

                            //If this is not "ready" we need to fire the event
                            if (curStatus.InnerText != null && !curStatus.InnerText.Equals("-19928"))
                            {
                                DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: ProcessEvents({0}) - First node is NOT -19928 (ready), need to fire event, returning true", this.PortName), 3);
                                fireEvent = true;
                            }
                            else
                            {
                                DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: ProcessEvents({0}) - First node is -19928 (ready), no need to fire event, returning false", this.PortName), 3);
                            }
                        }
                    }
                }
                catch (XmlException ex)
                {
                    DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: ProcessEvents({0}) - Error in XML from device {1}", this.PortName, ex.Message), 3);
                }
            }

            DebugOutput.WriteLine(string.Format("HPPLSXMLDevice: ProcessEvents({0}) - Exiting Method", this.PortName), 3);

            return fireEvent;
        }

        public override bool RegisterEventListener()
        {
            DebugOutput.WriteLine("HPPLSXMLDevice: RegisterEventListener - Entering Method", 3);
            // Registers nothing and simply reports the inherited _isRegisteredForEvents flag as it
            // stands.
            bool deviceRegState = this._isRegisteredForEvents;
            DebugOutput.WriteLine("HPPLSXMLDevice: RegisterEventListener - Exiting Method", 3);
            return deviceRegState;
        }

        public override bool UnregisterEventListener()
        {
            DebugOutput.WriteLine("HPPLSXMLDevice: UnregisterEventListener - Entering Method", 3);
            // Always reports false and changes no state.
            bool deviceUnRegState = false;
            DebugOutput.WriteLine("HPPLSXMLDevice: UnregisterEventListener - Exiting Method", 3);
            return deviceUnRegState;
        }
        #endregion Protected Methods
    }
}
