using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using CyvoNex.ServiceCommunicationObjects;
using HPDebug;
using Com.HP.App.HPHTTPTransport;
using Com.HP.App.HPToolkit.HPProxy;
using Com.HP.App.HPToolkit.HPStreams;
using HPServiceCommunicator;

namespace CyvoNex
{
	/// <summary>
	/// Summary description for HPDevice.
	/// </summary>
	public abstract class HPDevice:
        MarshalByRefObject,
        IHPDevice
	{
		#region Events
		
		//An event to signal when the device is disconnected
        private DeviceConnectionChange m_DeviceConnectionEvent;

        #region DeviceConnectionChangeEvent
        /// <summary>
        /// An event that will be fired when the connection state of the device changes.
        /// </summary>
        /// <date>10/5/06</date>
        public event DeviceConnectionChange DeviceConnectionChangeEvent
        {
            // Synchronized on an instance accessor locks on this object, so concurrent += and -=
            // cannot lose a subscription.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_DeviceConnectionEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_DeviceConnectionEvent -= value;
            }
        }
        #endregion DeviceConnectionChangeEvent

		#endregion Events

		#region Data Memebers
		/**
		 * Private Data
		 */

		// The guid the service wants to put on the device
		protected	string						_guid;
		// We need to store the internal printer information
		protected   PRINTER_INFORMATION_TRANSPORT_STRUCT				_transportStruct;
		// Different kind of connection object to float around for the inherited class
		protected   ConnectionType				_connection;
		// The port that the device is knocking from
		protected   string						_port;
 		// The IP Address for our host
		protected	string					_ipAddressOfHost;
		/// <summary>
		/// Starts false. DeviceDiscovery and the request methods change it, and DeviceDiscovery
		/// fires DeviceConnectionChangeEvent when its result differs.
		/// </summary>
		protected	bool					_deviceConnected;
		protected   string					_emulationFolderLocation;
		/// <summary>
		/// When non-empty, rediscovery of a known device tries these addresses before the
		/// enumeration list.
		/// </summary>
		protected   string[]				_deviceAddressList;

		// Flags for incremental completion of the MDP Discovery Process
		protected	bool					_modelInfoGathered;
		/// <summary>
		/// Once true, DeviceDiscovery stops calling MACPing.
		/// </summary>
		protected	bool					_macAddressDiscovered;
		protected	bool					_isRegisteredForEvents;
        protected   bool                    _canReceiveKickEvents;
        protected   bool                    _is64bit;
		#endregion Data Memebers

		#region Public Device API

		#region Constructors

		/// <summary>
		/// Default Constructor
		/// </summary>
		/// <date>10/5/06</date>
        public HPDevice(
            PRINTER_INFO EnumData,
            string IPAddressOfHost,
            string emulate
            )
		{
			DebugOutput.WriteLine("HPDevice: Constructor - Entering.", DebugOutput.DEBUG_MED_VERBOSE);
			if ( EnumData != null )
			{
				DebugOutput.WriteLine("HPDevice: Constructor - Enum Data isn't null continue.", DebugOutput.DEBUG_MED_VERBOSE);
				// create our randomized guid to represent the device
				_guid = Guid.NewGuid().ToString();
				
				// process the enumerated data and convert it to something the Service Communicator will understand
				_transportStruct = ProcessRawEnumData(EnumData);
				// ProcessRawEnumData must run first because this reads szPortName from
				// _transportStruct. It also sets IsNetworked in every branch, so its result
				// replaces the value ProcessRawEnumData stored.
				_connection		 = DetectConnectionType();
				_ipAddressOfHost = IPAddressOfHost;
				// Runs after both ProcessRawEnumData and DetectConnectionType because it reads
				// FriendlyNames[0] and _connection.
				EmitEnumData();

				// Assigned last. A non-null folder makes GetRequest and MultipleGetRequest read
				// files instead of contacting the device.
				EmulationFolderLocation = emulate;
				DebugOutput.WriteLine("HPDevice() constructor - _is64bit = {0}", DebugOutput.DEBUG_MED_VERBOSE, _is64bit.ToString());
			}
			else
			{
				DebugOutput.WriteLine("HPDevice: Constructor - Exiting.", DebugOutput.DEBUG_MED_VERBOSE);
				// A null EnumData is rejected before any field is set.
				throw new NullReferenceException("HPDevice: Constructor() - EnumData cannot be null");				
			}

			DebugOutput.WriteLine("HPDevice: Constructor - Exiting.", DebugOutput.DEBUG_MED_VERBOSE);
		}
		#endregion Constructors
		
		#region Methods

		#region DeviceDiscovery
        /// <summary>
        /// DeviceDiscovery
        /// 
        /// 1) gather model info, or discover the device from its address list
        /// 
        /// 2) record the MAC Address for network devices
        /// 
        /// 3) return true or false
        /// 
        /// </summary>
        /// <returns></returns>
        public bool DeviceDiscovery()
        {

            DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - Entering.", DebugOutput.DEBUG_MED_VERBOSE, PortName);
            // our return value:
            bool RV = false;

            //--MODEL INFO UNAVAILABLE--Not done yet.  We need to do more Discovery processes

            if (_modelInfoGathered == false)
            {
                DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - gathering model info", DebugOutput.DEBUG_MED_VERBOSE, PortName);
                // check to see if we have actually PERFORMED MODEL INFO GATHERING

                if (!DoModelInfoGathering())
                {
                    DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - discovering device.", DebugOutput.DEBUG_MED_VERBOSE, PortName);
                    // First-time discovery searches the enumeration address list. Model info is
                    // gathered again afterwards, and RV stays true only if that second attempt
                    // succeeds.
                    DiscoverDevice DD = new DiscoverDevice(this, _connection, PortName, _transportStruct.AddressListFromEnumeration, this.MAC);

                    RV = DD.Discover();

                    if (RV == true)
                    {
                        if (!DoModelInfoGathering())
                        {
                            RV = false;
                        }
                    }
                }
                else
                {
                    //----CRITICAL: SAVE IP ADDRESS----
                    AppUtilities.SetPersistedValue(PortName, "IPAddress", this.Address);

                    DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - model info gathered", DebugOutput.DEBUG_MED_VERBOSE, PortName);
                    // The address saved just above, keyed by port name, is what ProcessRawEnumData
                    // prefers over the enumeration list the next time a device on this port is
                    // constructed.
                    RV = true;

                }
            }
            //--MODEL INFO IS AVAILABLE--
            else
            {
                // check to see if the device is still connected
                if (_deviceConnected == false)
                {
                    DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - device previously discovered, but now disconnected", DebugOutput.DEBUG_MED_VERBOSE, PortName);
                    DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - re-discovering device.", DebugOutput.DEBUG_MED_VERBOSE, PortName);

                    DiscoverDevice DD = null;

                    // 10-19-07 Since we've Discovered this device once, let's try it's previous addresses
                    // before processing the entire set again
                    if (_deviceAddressList != null && _deviceAddressList.Length > 0)
                    {
                        // Addresses from an earlier discovery are tried first. The enumeration
                        // list is used only when that list is null or empty.
                        DD = new DiscoverDevice(this, _connection, PortName, _deviceAddressList, this.MAC);
                    }
                    else
                    {
                        DD = new DiscoverDevice(this, _connection, PortName, _transportStruct.AddressListFromEnumeration, this.MAC);
                    }

                    RV = DD.Discover();
                }
                else
                {
                    // No probe is made here. RV reflects the stored flag, which the request
                    // methods clear on a DeviceError.
                    RV = true;
                }
            }


            // The MAC is looked up only after a successful discovery and only until one is found.
            // USB devices never look it up. A failed lookup leaves the flag false, so the next
            // call retries.
            if (RV == true && _macAddressDiscovered != true)
            {
                if (_connection != ConnectionType.USB)
                {
                    if (MACSet())
                    {
                        AppUtilities.SetPersistedValue(PortName, "MacAddress", this.MAC);
                    }
                }
            }

            /**** *** *** *** *** ***
             * Fire Device Connection Changes...
             */
            ServiceCommunicator.ConnectionState state = new ServiceCommunicator.ConnectionState();
            // The event fires only when the result differs from the stored flag. The flag starts
            // false, so the first successful discovery fires NETWORK_CONNECTED and a first failure
            // fires nothing. When nothing changes, state keeps its default and is never used.
            bool conChange = false;

            //only fire up something if we get a valid status.
            if (_deviceConnected != RV)
            {
                DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - discovery returned a different value than _deviceConnected flag: RV == {1}, _deviceConnected == {2}",
                    DebugOutput.DEBUG_MED_VERBOSE, PortName, RV.ToString(), _deviceConnected.ToString());

                // indicate our connection status has changed...
                conChange = true;

                // Set our internal reference to the returned value...
                _deviceConnected = RV;

                // Fire up the appropriate connection event
                if (RV)
                    state = ServiceCommunicator.ConnectionState.NETWORK_CONNECTED;
                else
                    state = ServiceCommunicator.ConnectionState.NETWORK_DISCONNECTED;
            }

            // Mirrored on every call so the transport struct matches _deviceConnected after
            // discovery, changed or not.
            _transportStruct.Connected = _deviceConnected;

            
            if (conChange)
            {
                DebugOutput.WriteLine("HPDevice: DeviceRediscovery({0}) - Firing ConnectionChange Event.", DebugOutput.DEBUG_MED_VERBOSE, PortName);
                // This fires after _deviceConnected and Connected are updated, so handlers that
                // read IsDeviceConnected or InternalPrinterStruct see the new state. USB devices
                // also report the NETWORK_ states.
                FireConnectionChangeEvent(_guid, state);
            }

            DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - Exiting.", DebugOutput.DEBUG_MED_VERBOSE, PortName);
            return RV;
        }//--DeviceDiscovery--
		#endregion DeviceDiscovery
		
		// Checks that m_DeviceConnectionEvent is not null before firing because there are situations when the 
        // Event handler is null and the Service would throw an exception.
        /// <summary>
        /// FireConnectionChangeEvent
        /// </summary>
        /// <param name="Guid"></param>
        /// <param name="connectionState"></param>
        /// <date>11/5/07</date>
        protected void FireConnectionChangeEvent(string Guid, ServiceCommunicator.ConnectionState connectionState)
        {
            // Copied to a local so that a handler removed on another thread between the check and
            // the call cannot leave a null delegate to invoke.
            DeviceConnectionChange connectionEvent = m_DeviceConnectionEvent;
            if (connectionEvent != null)
            {
                if (connectionEvent.GetInvocationList().Length > 0)
                {
                    connectionEvent(Guid, connectionState);
                }
            }
        }
		/// <summary>
		/// *****NON API RELATED----This is occasionally called and tells the device to re-perform discovery to re-verify the device's existence
		/// </summary>
		/// <returns></returns>
		/// <date>10/27/06</date>
		public abstract bool USBPing();

		/// <summary>
		/// Set the MAC Address for a device
		/// 
		/// Uses MACPing to obtain the address.
		/// </summary>
		/// <returns></returns>
		public bool MACSet()
		{
			DebugOutput.WriteLine("HPDevice: MACSet({0}) - Entering Method", DebugOutput.DEBUG_MED_VERBOSE, PortName);
			//our return var
			bool RV = false;
			
			//grab the mac
			string mac = null;
			
			// attempt to grab the mac address
			mac = MACPing();

			// Only a non-null result counts. An empty string is still stored and stops later
			// lookups.
			if ( mac != null)
			{
				DebugOutput.WriteLine("HPDevice: MACSet({0}) - Setting MAC to {1}", DebugOutput.DEBUG_MED_VERBOSE, PortName, mac);
				_transportStruct.MacAddress = mac;
				_macAddressDiscovered = true;
				RV = true;
			}
			
			DebugOutput.WriteLine("HPDevice: MACSet({0}) - Exiting Method", DebugOutput.DEBUG_MED_VERBOSE, PortName);
			return RV;
		}
		
		/// <summary>
		/// Get a MAC Address on a device
		/// </summary>
		/// <returns></returns>
		protected abstract string MACPing();

		#endregion Methods
		
		#region Properties
		/// <summary>
		/// Returns the information returned with the UPnP call
		/// </summary>
		public string[] AddressList
		{
			get
			{
				return _transportStruct.AddressListFromEnumeration;
			}
			set
			{
				// Replaces the list that first-time discovery in DeviceDiscovery searches.
				_transportStruct.AddressListFromEnumeration = value;
			}
		}
		
		/// <summary>
		/// Returns the information returned with the UPnP call
		/// </summary>
		public string MAC
		{
			get
			{
				return _transportStruct.MacAddress;
			}
		}
		/// <summary>
		/// This sets the IP manually
		/// </summary>
		public string SetAddress
		{
			set
			{
				_transportStruct.Address = value;
			}
		}

		/// <summary>
		/// returns the emulation folder path
		/// </summary>
		public string EmulationFolderLocation
		{
			get
			{
				return _emulationFolderLocation;
			}
			set
			{
				_emulationFolderLocation = value;
			}
		}

		/// <summary>
		/// Returns the information returned with the UPnP call
		/// </summary>
		public string Address
		{
			get
			{
				return _transportStruct.Address;
			}
		}
		
		/// <summary>
		/// Returns the information returned with the UPnP call
		/// </summary>
		public string DriverName
		{
			get
			{
				return _transportStruct.szDriverName;
			}
		}
		
		/// <summary>
		/// Returns the information returned with the UPnP call
		/// </summary>
		public string HostName
		{
			get
			{
				return _transportStruct.szHostName;
			}
		}

		/// <summary>
		/// Returns the information returned with the UPnP call
		/// </summary>
		public string PortName
		{
			get
			{
				return _transportStruct.szPortName;
			}
		}

		/// <summary>
		/// Returns the information returned with the UPnP call
		/// </summary>
		public string PrinterName
		{
			get
			{
				return _transportStruct.szPrinterName;
			}
		}

		/// <summary>
		/// Optional - returns all of the IPv6 addresses found with the UPnP call
		/// </summary>
		public string[] IPv6Addresses
		{
			get
			{
				return _transportStruct.IPv6Addresses;
			}
			set
			{
				_transportStruct.IPv6Addresses = value;
			}
		}

		/// <summary>
		/// returns the GUID associated with the device
		/// </summary>
		/// <returns></returns>
		public string DeviceGUID
		{
			get
			{
				return _guid;
			}
		}

		/// <summary>
		/// PUBLIC RELATED - returns the internal printer transport structure
		/// </summary>
		/// <returns></returns>
		public PRINTER_INFORMATION_TRANSPORT_STRUCT InternalPrinterStruct
		{
			get
			{
				return _transportStruct;
			}
		}

		/// <summary>
		/// returns list of IPaddresses we've obtained via discovery
		/// </summary>
		public string[] DeviceAddressList
		{
			get
			{
				return _deviceAddressList;
			}
		}

		/// <summary>
		/// To be called by a higher level function to figure out if the device is still connected
		/// NOTE: this information auto-updates within the class and only returns the current state.
		/// </summary>
		/// <returns></returns>
		public bool IsDeviceConnected
		{
			get
			{
				return _deviceConnected;
			}
		}
		
		/// <summary>
		/// to be used by the calling ServiceCommunicator to determine if we've unregistered to receive events.
		/// </summary>
		/// <returns></returns>
		/// <date>2/19/08</date>
		public bool IsRegisteredForEvents
		{
			get
			{
				return _isRegisteredForEvents;
			}
		}

		 /// <summary>
        /// CanReceiveKickEvents
        /// </summary>
        /// <returns></returns>
        /// <date>10/5/06</date>
        public bool CanReceiveKickEvents
		{
			get
			{                
				return _canReceiveKickEvents;
			}
			set
			{
				_canReceiveKickEvents = value;
            }
        }

        #endregion Properties
		
		#region Request API	

		#region Miscellaneous Additional Emulation Functions
        /// <summary>
        /// Probably don't need to make this a member of this object, quick hack to make friendly names
        /// </summary>
        /// <param name="newFriendly"></param>
        /// <date>11/5/07</date>
        private void AddNewFriendlyName(string newFriendly)
        {
        }
	
		/// <summary>
		/// Detecting an invalid IPaddress on the first pass of discovery..
		/// </summary>
		/// <returns>True if 0.0.0.0 detected</returns>
        /// <date>10/5/06</date>
        protected bool DetectInvalidIPv4Address()
		{
			DebugOutput.WriteLine("HPDevice: DetectInvalidIPv4Address - Entering Method", DebugOutput.DEBUG_MED_VERBOSE);
			bool RV = false;

			if ( _transportStruct.Address != null)
			{
				_transportStruct.Address = _transportStruct.Address.Trim();
                if (Address.Equals("0.0.0.0"))
                {
                    DebugOutput.WriteLine("HPDevice: DetectInvalidIPv4Address - 0.0.0.0. address detected", DebugOutput.DEBUG_MED_VERBOSE);
                    RV = true;
                    SetAddress = null;
                }
			}

			DebugOutput.WriteLine("HPDevice: DetectInvalidIPv4Address - Exiting Method", DebugOutput.DEBUG_MED_VERBOSE);
			return RV;
		}//--DetectInvalidIPv4Address--

        /// <summary>
        /// EmitEnumData
        /// </summary>
        /// <date>10/5/06</date>
        protected void EmitEnumData()
		{
			DebugOutput.WriteLine ( "HPDevice: EmitEnumData - Starting the output of enum data", DebugOutput.DEBUG_MED_VERBOSE);
			DebugOutput.WriteLine ( "HPDevice: EmitEnumData - GUID {0}", DebugOutput.DEBUG_MED_VERBOSE, _transportStruct.GUID );

			DebugOutput.WriteLine ( "HPDevice: EmitEnumData - Attributes {0}", DebugOutput.DEBUG_MED_VERBOSE, _transportStruct.Attributes );
			DebugOutput.WriteLine ( "HPDevice: EmitEnumData - dwPortNum {0}", DebugOutput.DEBUG_MED_VERBOSE, _transportStruct.dwPortNum );
			DebugOutput.WriteLine ( "HPDevice: EmitEnumData - FriendlyName {0}", DebugOutput.DEBUG_MED_VERBOSE, _transportStruct.FriendlyNames[0] );
			
			if ( _transportStruct.IPv6Addresses != null )
			{
				foreach ( string IPv6 in _transportStruct.IPv6Addresses )
				{
					DebugOutput.WriteLine ( "HPDevice: EmitEnumData - IPv6Addresses {0}", DebugOutput.DEBUG_MED_VERBOSE, IPv6 );
				}
			}

			DebugOutput.WriteLine ( "HPDevice: EmitEnumData - MacAddress {0}", DebugOutput.DEBUG_MED_VERBOSE, _transportStruct.MacAddress);
			DebugOutput.WriteLine ( "HPDevice: EmitEnumData - szPrinterName {0}", DebugOutput.DEBUG_MED_VERBOSE, _transportStruct.szPrinterName);			
			DebugOutput.WriteLine ( "HPDevice: EmitEnumData - szDriverName {0}", DebugOutput.DEBUG_MED_VERBOSE, _transportStruct.szDriverName);
			DebugOutput.WriteLine ( "HPDevice: EmitEnumData - szHostName {0}", DebugOutput.DEBUG_MED_VERBOSE, _transportStruct.szHostName);

			if ( _transportStruct.AddressListFromEnumeration != null )
			{
				foreach ( string IPv4 in _transportStruct.AddressListFromEnumeration )
				{
					DebugOutput.WriteLine ( "HPDevice: EmitEnumData - IPv4Addresses {0}", DebugOutput.DEBUG_MED_VERBOSE, IPv4 );
				}
			}
			
			DebugOutput.WriteLine ( "HPDevice: EmitEnumData - szPortName {0}", DebugOutput.DEBUG_MED_VERBOSE, _transportStruct.szPortName);
			DebugOutput.WriteLine ( "HPDevice: EmitEnumData - szPrinterName {0}", DebugOutput.DEBUG_MED_VERBOSE, _transportStruct.szPrinterName);

			DebugOutput.WriteLine ( "HPDevice: EmitEnumData - Connection Type {0}", DebugOutput.DEBUG_MED_VERBOSE, _connection.ToString());

			DebugOutput.WriteLine ( "HPDevice: EmitEnumData - Done outputting enum data", DebugOutput.DEBUG_MED_VERBOSE);
		}//--EmitEnumData--

		#endregion Miscellaneous Additional Emulation Functions

		#region HTTP API Related Code		
		/**
		 * HTTP Get
		 */

		
		/// <summary>
		/// Given the request structure, run the Get to 
		/// the attached HP Device
		/// </summary>
		/// <param name="Request"></param>
		/// <returns></returns>
		/// <date>10/3/06</date>
		public DeviceResponse GetRequest(DeviceRequest Request)
		{
			// When EmulationFolderLocation is set, no stream is opened and the reply comes from a
			// file in that folder.
			DebugOutput.WriteLine("HPDevice: GetRequest - Entering Method", DebugOutput.DEBUG_MED_VERBOSE);
			DebugOutput.WriteLine("HPDevice: GetRequest -- Request URI is:{0}",DebugOutput.DEBUG_MED_VERBOSE, Request.RequestUri);
			DeviceResponse ResponseObj = null;

			if ( EmulationFolderLocation != null )
			{
				// Handle Emulation...
				DebugOutput.WriteLine("HPDevice: GetRequest -- Getting request from File!",DebugOutput.DEBUG_MED_VERBOSE);

				// The file name is the URI text after the last '/'. For example, "/a/b/Status.xml"
				// gives "Status.xml". With no '/', LastIndexOf gives -1, so index becomes 0 and
				// the whole URI is used. A query string stays part of the name.
				int index = Request.RequestUri.LastIndexOf('/');
				index = index + 1;

				int numOfCharacters = Request.RequestUri.Length - index;
				string RequestFileName = Request.RequestUri.Substring(index, numOfCharacters);
					
				String RequestFileLocation = EmulationFolderLocation + "\\" + RequestFileName;

				DebugOutput.WriteLine("HPDevice: GetRequest -- Request File is:{0}",DebugOutput.DEBUG_MED_VERBOSE, RequestFileLocation);

				//open file and get the data
				FileInfo requestedEmulationFile = new FileInfo(RequestFileLocation);
				// A missing file is answered with a 404 response instead of an exception.
				if(requestedEmulationFile.Exists)
				{
					DebugOutput.WriteLine("HPDevice: GetRequest -- Found file that was requested, serving it back!",DebugOutput.DEBUG_MED_VERBOSE);
					StreamReader requestedEmulationFileData = requestedEmulationFile.OpenText();
					string responseBody = requestedEmulationFileData.ReadToEnd();
					requestedEmulationFileData.Close();
					requestedEmulationFileData.Dispose();

					//pack the response body into a 
					ASCIIEncoding responseEncoder = new ASCIIEncoding();
					
					// The text is re-encoded as ASCII, so any non-ASCII character in the file
					// becomes '?'.
					ResponseObj = new DeviceResponse(responseEncoder.GetBytes(responseBody),"200");
				} 
				else
				{
					//if we don't find the file then send back a 404.
					DebugOutput.WriteLine("HPDevice: GetRequest -- File not found, 404ing back!",DebugOutput.DEBUG_MED_VERBOSE);
					byte[] responseBody = new byte[1] {0x21};
					ResponseObj = new DeviceResponse(responseBody,"404");

				}				
			}
			else // Handle Real IO...
			{
				// open a stream
				// NOTE: if the stream doesn't open we
				// pass that over to the code below...
				Stream LedmSocket = null;
				
				// try opening a stream
				try
				{
					LedmSocket = GetTreeDataBegin(Request.TimeOut);
				}
				catch ( Exception e )
				{
					DebugOutput.WriteLine("HPDevice: GetRequest - Exception connecting to device :: {0}", DebugOutput.DEBUG_MED_VERBOSE, e.Message);
					ResponseObj = Generate904Response();
				}
				
				// A null stream without an exception leaves ResponseObj null, and null is
				// returned. This happens for a FILE or Unknown connection, a network device with
				// no address, or no USB override.
				if ( LedmSocket != null)
				{
					/**
					 * HTTP Action!
					 */
					HttpProxy HttpAction = new HttpProxy();
					HttpProxyReturnValue RV = HttpAction.DoRequest(LedmSocket, GenerateHttpGetRequest(Request));
					
					if ( RV == HttpProxyReturnValue.RESULT_SUCCESS)
					{
						ResponseObj = new DeviceResponse(HttpAction.ResponseData, HttpAction.Response.ResponseCode);
						DebugOutput.WriteLine("HPDevice: GetRequest - Get Request Successful response follows :: {0}", DebugOutput.DEBUG_MED_VERBOSE_IO, HttpAction.RawResponse);
					}
					else
					{
						// Incomplete reads and socket errors become 904. Any other failure keeps
						// the device's own response code and data.
						if ( RV == HttpProxyReturnValue.RESULT_NOT_ALL_DATA || RV == HttpProxyReturnValue.RESULT_SOCKET_ERROR )
                        {
                            ResponseObj = Generate904Response();
                        }
						else
						{
							ResponseObj = new DeviceResponse(HttpAction.ResponseData, HttpAction.Response.ResponseCode);
						}
						
						DebugOutput.WriteLine("HPDevice: GetRequest - Get Request Failure! response follows :: {0}", DebugOutput.DEBUG_MED_VERBOSE_IO, HttpAction.RawResponse);
					}
					
					// close the data stream
					GetTreeDataEnd(LedmSocket);
				}
			}

			// Workaround CAP
			if(ResponseObj != null && ResponseObj.ResponseCode == DeviceResponse.ResponseCodeEnum.DeviceError)
			{
				// Update Connection State
				_deviceConnected = false;
				// Both flags are cleared here without firing DeviceConnectionChangeEvent. The next
				// successful DeviceDiscovery sees the difference from RV and fires
				// NETWORK_CONNECTED. PostRequest, PutRequest and DeleteRequest clear them the same
				// way.
				_transportStruct.Connected = false;
			}

			DebugOutput.WriteLine("HPDevice: GetRequest - Exiting Method", DebugOutput.DEBUG_MED_VERBOSE);
			return ResponseObj;
		}//--GetRequest--


		/// <summary>
		/// Given the request structure, run the MultiGets to 
		/// the attached HP Device
		/// </summary>
		/// <param name="Requests"></param>
		/// <returns></returns>
		/// <date>10/3/06</date>
		public ArrayList MultipleGetRequest(ArrayList Requests)
		{
			// Sends every request over one stream and reopens it when the device asks. Responses
			// are in request order, but the list can be shorter than Requests. After a connect
			// failure, socket error, incomplete read or DeviceError, one final response is added
			// and the remaining requests are skipped.
			DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Entering Method", DebugOutput.DEBUG_MED_VERBOSE);
			
			ArrayList ResponseObjects = new ArrayList();

			// open a stream
			Stream LedmSocket = null;
			
			// set TimeOut to -1 -- let the tcp Stream figure this out.
			int TimeOut = -1;
			
			if ( EmulationFolderLocation != null )
			{
				// Handle Emulation...
				foreach (DeviceRequest Request in Requests)
				{
					DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Getting request from File!",DebugOutput.DEBUG_MED_VERBOSE);
					//figure out what the largest number is..,
					if(TimeOut < Request.TimeOut)
					{
						TimeOut = Request.TimeOut;
					}
					
					int index = Request.RequestUri.LastIndexOf('/');
					index = index + 1;

					int numOfCharacters = Request.RequestUri.Length - index;
					string RequestFileName = Request.RequestUri.Substring(index, numOfCharacters);
					
					String RequestFileLocation = EmulationFolderLocation + "\\" + RequestFileName;
					DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Request File is:{0}",DebugOutput.DEBUG_MED_VERBOSE, RequestFileLocation);

					//open file and get the data
					FileInfo requestedEmulationFile = new FileInfo(RequestFileLocation);
					if(requestedEmulationFile.Exists)
					{
						DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Found file that was requested, serving it back!",DebugOutput.DEBUG_MED_VERBOSE);
						StreamReader requestedEmulationFileData = requestedEmulationFile.OpenText();
						string responseBody = requestedEmulationFileData.ReadToEnd();
						requestedEmulationFileData.Close();
						requestedEmulationFileData.Dispose();

						//pack the response body into a 
						ASCIIEncoding responseEncoder = new ASCIIEncoding();
						
						ResponseObjects.Add (new DeviceResponse(responseEncoder.GetBytes(responseBody),"200"));
					} 
					else
					{
						//if we don't find the file then send back a 404.
						DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- File not found, 404ing back!",DebugOutput.DEBUG_MED_VERBOSE);
						byte[] responseBody = new byte[1] {0x21};
						ResponseObjects.Add (new DeviceResponse(responseBody,"404"));
					}
				}

				//don't change this to a zero return, return null
				// return a null if an empty array.
				if ( ResponseObjects.Count == 0 )
					ResponseObjects = null;
			}
			else // Handle Real IO...
			{
				// A failed connect gives a one-element list holding a 904 and clears both
				// connection flags.
				try
				{
					LedmSocket = GetTreeDataBegin(TimeOut);
				}
				catch ( Exception e )
				{
					DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Exception connecting to device :: {0}", DebugOutput.DEBUG_MED_VERBOSE, e.Message);
					// we've got no Response, return 904
					ResponseObjects.Add (Generate904Response());
					// we passed up the chain, lets update the connection to non-connected
					_deviceConnected = false;

					// set the flag in our internal Service Communicator callback data structure
					_transportStruct.Connected = false;
				}
				
				// When GetTreeDataBegin returns null without throwing, this block is skipped and
				// an empty list, not null, is returned.
				if ( LedmSocket != null)
				{
					/**
					 * HTTP Action!
					 */
					HttpProxy HttpAction = new HttpProxy();
					foreach (DeviceRequest Request in Requests)
					{
						string HttpRequestText = GenerateHttpGetRequest(Request);
						DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Get Request sent to the device :: {0}", HPDebug.DebugOutput.DEBUG_HIGH_VERBOSE_IO, HttpRequestText);

						HttpProxyReturnValue RV = HttpAction.DoRequest(LedmSocket, HttpRequestText );

						// The response to this request is still used by the success check below.
						// Only the stream is replaced, for the next request.
						if (RV == HttpProxyReturnValue.RESULT_HTTP_NEED_TO_RECONNECT)
						{
							// if the device decides to close down the connection, we need to re-open it between
							// requests...
							// we won't test for the port here, we'll assume it's open and that the timeout is sufficient.
							{
								try
								{
									DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Connection was closed after request, {0}.  Re-opening connection.", DebugOutput.DEBUG_MED_VERBOSE, Request.RequestUri);

									// If reopening throws, this request's response is not added: a
									// 904 takes its place and the loop ends.
									GetTreeDataEnd(LedmSocket);
									LedmSocket = GetTreeDataBegin(TimeOut);
								}
								catch ( Exception e )
								{
									DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Exception connecting to device :: {0}", DebugOutput.DEBUG_MED_VERBOSE, e.Message);
									// we've got no Response, return 904
									ResponseObjects.Add (Generate904Response());
									// we passed up the chain, lets update the connection to non-connected
									_deviceConnected = false;

									// set the flag in our internal Service Communicator callback data structure
									_transportStruct.Connected = false;
									
									// now let's exit the loop.
									break;
								}
							}
						}

						if ( RV == HttpProxyReturnValue.RESULT_SUCCESS || RV == HttpProxyReturnValue.RESULT_HTTP_NEED_TO_RECONNECT )
						{
							DeviceResponse Response = new DeviceResponse(HttpAction.ResponseData, HttpAction.Response.ResponseCode);

							if (Response.ResponseCode == DeviceResponse.ResponseCodeEnum.DeviceError)
							{
								ResponseObjects.Add (Response);

								// we passed up the chain, lets update the connection to non-connected
								_deviceConnected = false;

								// set the flag in our internal Service Communicator callback data structure
								_transportStruct.Connected = false;

								// we need to exit the loop...
								break;
							}

							DebugOutput.WriteLine("HPDevice: MultipleGetRequest - HttpAction was a success", DebugOutput.DEBUG_MED_VERBOSE);
							ResponseObjects.Add ( Response );
						}
						else
						{
							if ( RV == HttpProxyReturnValue.RESULT_NOT_ALL_DATA || RV == HttpProxyReturnValue.RESULT_SOCKET_ERROR )
							{
								// we've got no Response, return 904
								ResponseObjects.Add (Generate904Response());
								
								// we passed up the chain, lets update the connection to non-connected
								_deviceConnected = false;

								// set the flag in our internal Service Communicator callback data structure
								_transportStruct.Connected = false;
								
								// now let's exit the loop.
								break;
							}
							else
							{
								ResponseObjects.Add (new DeviceResponse(HttpAction.ResponseData, HttpAction.Response.ResponseCode));
							}
						}
						
						DebugOutput.WriteLine("HPDevice: MultipleGetRequest - response follows :: {0}", DebugOutput.DEBUG_MED_VERBOSE_IO, HttpAction.RawResponse);
					}
					
					// close the data stream
					DebugOutput.WriteLine("HPDevice: MultipleGetRequest - closing connection.", DebugOutput.DEBUG_MED_VERBOSE);
					// This also runs after a break. CloseConnection logs and drops any error from
					// closing a stream that was already closed during a failed reopen.
					GetTreeDataEnd(LedmSocket);
					
					//make sure to not return an empty ArrayList.  Return null instead.
					if ( ResponseObjects.Count == 0 )
						ResponseObjects = null;
				}
			}

			DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Exiting Method", DebugOutput.DEBUG_MED_VERBOSE);
			return ResponseObjects;
		}//--MultipleGetRequest--


		/**
		 * HTTP POST
		 */
		/// <summary>
		/// Given the request structure, run the POST to 
		/// the attached HP Device
		/// </summary>
		/// <param name="Request"></param>
		/// <returns></returns>
		/// <date>10/3/06</date>
		public DeviceResponse PostRequest(DeviceRequest Request)
		{
			// There is no emulation branch here. POST, PUT and DELETE always go to the device,
			// even when EmulationFolderLocation is set. Only POST passes HttpAction.Location into
			// the response.
			DebugOutput.WriteLine("HPDevice: PostRequest - Entering Method", DebugOutput.DEBUG_MED_VERBOSE);
			DeviceResponse ResponseObj = null;

			// open a stream
			Stream LedmSocket = null;
			
			try
			{
				LedmSocket = GetTreeDataBegin(Request.TimeOut);
			}
			catch ( Exception e )
			{
				DebugOutput.WriteLine("HPDevice: PostRequest - Exception connecting to device :: {0}", DebugOutput.DEBUG_MED_VERBOSE, e.Message);
				// we've got no Response, return a 904
				ResponseObj = Generate904Response();
			}
			if ( LedmSocket != null)
			{
				/**
				 * HTTP Action!
				 */
				HttpProxy HttpAction = new HttpProxy();

				string HttpRequestText = GenerateHttpPostRequest(Request);
				DebugOutput.WriteLine("HPDevice: PostRequest - Post Request sent to the device :: {0}", HPDebug.DebugOutput.DEBUG_HIGH_VERBOSE_IO, HttpRequestText);

				HttpProxyReturnValue RV = HttpAction.DoRequest(LedmSocket, HttpRequestText);

				if ( RV == HttpProxyReturnValue.RESULT_SUCCESS)
				{
					ResponseObj = new DeviceResponse(HttpAction.ResponseData, HttpAction.Response.ResponseCode, HttpAction.Location);

					DebugOutput.WriteLine("HPDevice: PostRequest - Post Request Successful response follows :: {0}", DebugOutput.DEBUG_MED_VERBOSE_IO, HttpAction.RawResponse);
				}
				else
				{
					if (  RV == HttpProxyReturnValue.RESULT_NOT_ALL_DATA || RV == HttpProxyReturnValue.RESULT_SOCKET_ERROR)
                    {
                        ResponseObj = Generate904Response();
                    }
					else
					{
						ResponseObj = new DeviceResponse(HttpAction.ResponseData, HttpAction.Response.ResponseCode);
					}

					DebugOutput.WriteLine("HPDevice: PostRequest - Post Request Failure! response follows :: {0}", DebugOutput.DEBUG_MED_VERBOSE_IO, HttpAction.RawResponse);
				}
				
				// close the data stream
				GetTreeDataEnd(LedmSocket);
			}

			// Workaround CAP
			if(ResponseObj != null && ResponseObj.ResponseCode == DeviceResponse.ResponseCodeEnum.DeviceError)
			{
				// Update Connection State
				_deviceConnected = false;
				_transportStruct.Connected = false;
			}

			DebugOutput.WriteLine("HPDevice: PostRequest - Exiting Method", DebugOutput.DEBUG_MED_VERBOSE);
			return ResponseObj;
		}//--PostRequest--

		/**
		 * HTTP PUT
		 */
		/// <summary>
		/// Given the request structure, run the PUT to 
		/// the attached HP Device
		/// </summary>
		/// <param name="Request"></param>
		/// <returns></returns>
		/// <date>10/3/06</date>
		public DeviceResponse PutRequest(DeviceRequest Request)
		{
			DebugOutput.WriteLine("HPDevice: PutRequest - Entering Method", DebugOutput.DEBUG_MED_VERBOSE);
			DeviceResponse ResponseObj = null;

			// open a stream
			Stream LedmSocket = null;
			
			try
			{
				LedmSocket = GetTreeDataBegin(Request.TimeOut);
			}
			catch ( Exception e )
			{
				DebugOutput.WriteLine("HPDevice: PutRequest - Exception connecting to device :: {0}", DebugOutput.DEBUG_MED_VERBOSE, e.Message);
				ResponseObj = Generate904Response();
			}
			
			if ( LedmSocket != null)
			{
				/**
				 * HTTP Action!
				 */
				HttpProxy HttpAction = new HttpProxy();

				string HttpRequestText = GenerateHttpPutRequest(Request);
				DebugOutput.WriteLine("HPDevice: PutRequest - Put Request sent to the device :: {0}", HPDebug.DebugOutput.DEBUG_HIGH_VERBOSE_IO, HttpRequestText);

				HttpProxyReturnValue RV = HttpAction.DoRequest(LedmSocket, HttpRequestText);

				if ( RV == HttpProxyReturnValue.RESULT_SUCCESS)
				{
					ResponseObj = new DeviceResponse(HttpAction.ResponseData, HttpAction.Response.ResponseCode);
					DebugOutput.WriteLine("HPDevice: PutRequest - Put Request Successful response follows :: {0}", DebugOutput.DEBUG_MED_VERBOSE_IO, HttpAction.RawResponse);
				}
				else
				{
					if (RV == HttpProxyReturnValue.RESULT_NOT_ALL_DATA || RV == HttpProxyReturnValue.RESULT_SOCKET_ERROR)
                    {
                        ResponseObj = Generate904Response();
                    }
					else
					{
						ResponseObj = new DeviceResponse(HttpAction.ResponseData, HttpAction.Response.ResponseCode);
					}

					DebugOutput.WriteLine("HPDevice: PutRequest - Put Request Failure! response follows :: {0}", DebugOutput.DEBUG_MED_VERBOSE_IO, HttpAction.RawResponse);
				}
				
				// close the data stream
				GetTreeDataEnd(LedmSocket);
			}

			// Workaround CAP
			if(ResponseObj != null && ResponseObj.ResponseCode == DeviceResponse.ResponseCodeEnum.DeviceError)
			{
				// Update Connection State
				_deviceConnected = false;
				_transportStruct.Connected = false;
			}
			
			DebugOutput.WriteLine("HPDevice: PutRequest - Exiting Method", DebugOutput.DEBUG_MED_VERBOSE);
			return ResponseObj;
		}//--PutRequest--

		/**
		 * HTTP DELETE
		 */
		/// <summary>
		/// Given the request structure, run the DELETE to 
		/// the attached HP Device
		/// </summary>
		/// <param name="Request"></param>
		/// <returns></returns>
		/// <date>10/3/06</date>
		public DeviceResponse DeleteRequest(DeviceRequest Request)
		{
			DebugOutput.WriteLine("HPDevice: DeleteRequest - Entering Method", DebugOutput.DEBUG_MED_VERBOSE);
			DeviceResponse ResponseObj = null;

			// open a stream
			Stream LedmSocket = null;
			
			try
			{
				LedmSocket = GetTreeDataBegin(Request.TimeOut);
			}
			catch ( Exception e )
			{
				DebugOutput.WriteLine("HPDevice: DeleteRequest - Exception connecting to device :: {0}", DebugOutput.DEBUG_MED_VERBOSE, e.Message);
				ResponseObj = Generate904Response();
			}
			
			if ( LedmSocket != null)
			{
				/**
				 * HTTP Action!
				 */
				HttpProxy HttpAction = new HttpProxy();

				string HttpRequestText = GenerateHttpDeleteRequest(Request);
				DebugOutput.WriteLine("HPDevice: DeleteRequest - Delete Request sent to the device :: {0}", HPDebug.DebugOutput.DEBUG_HIGH_VERBOSE_IO, HttpRequestText);

				HttpProxyReturnValue RV = HttpAction.DoRequest(LedmSocket, HttpRequestText);

				if ( RV == HttpProxyReturnValue.RESULT_SUCCESS)
				{
					ResponseObj = new DeviceResponse(HttpAction.ResponseData, HttpAction.Response.ResponseCode);
					DebugOutput.WriteLine("HPDevice: DeleteRequest - Delete Request Successful response follows :: {0}", DebugOutput.DEBUG_MED_VERBOSE_IO, HttpAction.RawResponse);

				}
				else
				{
                    if ( RV == HttpProxyReturnValue.RESULT_NOT_ALL_DATA || RV == HttpProxyReturnValue.RESULT_SOCKET_ERROR )
                    {
                        ResponseObj = Generate904Response();
                    }
                    else
                    {
                        ResponseObj = new DeviceResponse(HttpAction.ResponseData, HttpAction.Response.ResponseCode);
                    }
                    
					DebugOutput.WriteLine("HPDevice: DeleteRequest - Delete Request Failure! response follows :: {0}", DebugOutput.DEBUG_MED_VERBOSE_IO, HttpAction.RawResponse);
				}
				
				// close the data stream
				GetTreeDataEnd(LedmSocket);

			}

			// Handle a 904 code
			// Workaround CAP
			if(ResponseObj != null && ResponseObj.ResponseCode == DeviceResponse.ResponseCodeEnum.DeviceError)
			{
				// Update Connection State
				_deviceConnected = false;
				_transportStruct.Connected = false;
			}

			DebugOutput.WriteLine("HPDevice: DeleteRequest - Exiting Method", DebugOutput.DEBUG_MED_VERBOSE);
			return ResponseObj;
		}//--DeleteRequest--

		/// <summary>
		/// Given the request structure, create the HTTP request
		/// </summary>
		/// <param name="request">request object</param>
		/// <returns>request string to be sent to the device</returns>
		private string GenerateHttpGetRequest(DeviceRequest request)
		{
			HttpRequest GetRequest = new HttpRequest(request.RequestUri);
			GetRequest.Method = HttpRequest.MethodFilter.GET;
			GetRequest.Password = request.Password;

			return GetRequest.Request;
		}//--GenerateHttpGetRequest--

		/// <summary>
		/// Given the request structure, create the HTTP request
		/// </summary>
		/// <param name="request">request object</param>
		/// <returns>request string to be sent to the device</returns>
		private string GenerateHttpPostRequest(DeviceRequest request)
		{
			HttpRequest PostRequest = new HttpRequest(request.RequestUri);
			PostRequest.Method = HttpRequest.MethodFilter.POST;
			PostRequest.Password = request.Password;
			PostRequest.Body = request.Body;

			return PostRequest.Request;
		}//--GenerateHttpPostRequest--

		/// <summary>
		/// Given the request structure, create the HTTP request
		/// </summary>
		/// <param name="request">request object</param>
		/// <returns>request string to be sent to the device</returns>
		private string GenerateHttpPutRequest(DeviceRequest request)
		{
			HttpRequest PutRequest = new HttpRequest(request.RequestUri);
			PutRequest.Method = HttpRequest.MethodFilter.PUT;
			PutRequest.Password = request.Password;
			PutRequest.Body = request.Body;

			return PutRequest.Request;
		}//--GenerateHttpPutRequest--

		/// <summary>
		/// Given the request structure, create the HTTP request
		/// </summary>
		/// <param name="request">request object</param>
		/// <returns>request string to be sent to the device</returns>
		private string GenerateHttpDeleteRequest(DeviceRequest request)
		{
			HttpRequest DeleteRequest = new HttpRequest(request.RequestUri);
			DeleteRequest.Method = HttpRequest.MethodFilter.DELETE;
			DeleteRequest.Password = request.Password;
			DeleteRequest.Body = request.Body;

			return DeleteRequest.Request;
		}//--GenerateHttpDeleteRequest--


		/// <summary>
		/// 904 is not a standard HTTP status. Here it marks a failed connection or incomplete
		/// exchange, and the body is null.
		/// </summary>
		protected DeviceResponse Generate904Response()
		{
			// we've got no Response, return 904
			return new DeviceResponse(null, "904");
		}
		#endregion HTTP API Related Code		

		#region Supporting Network Functionality
		/// <summary>
		/// Connect to the network object.
		/// 
		/// Handles:
		/// - opening a USB or network stream depending on the connection type
		/// </summary>
		/// <returns></returns>
		/// <date>10/3/06</date>
		private Stream GetTreeDataBegin(int timeOut)
		{
			DebugOutput.WriteLine("HPDevice: GetTreeDataBegin - Entering Method", DebugOutput.DEBUG_MED_VERBOSE);

			Stream RV;

			// USB streams come from OpenUsbConnection, which returns null unless a subclass
			// overrides it.
			if ( _connection == ConnectionType.USB)
			{
				RV = OpenUsbConnection(_transportStruct.szPortName);
			}
			// WSD devices open a TCP Connection and therefore are handled the same as the network connection type
            else if (_connection == ConnectionType.NETWORK || _connection == ConnectionType.WSD)
            {
				string addressToUse = null;
				// The IPv4 Address takes priority. A non-null IPv6Addresses is assumed to hold at
				// least one entry. With neither, null is returned without an exception.
				if ( Address != null )
					addressToUse = Address;
				else if ( IPv6Addresses != null )
					addressToUse = IPv6Addresses[0];

				if ( addressToUse != null )
                {
					RV = OpenNetworkConnection(addressToUse, _port, timeOut);                
                }
				else
				{
					RV = null;
				}
			}
			else
			{
				// FILE and Unknown connections get no stream. Callers then return no response
				// rather than a 904.
				DebugOutput.WriteLine("HPDevice: GetTreeDataBegin - Exiting Method FAIL", DebugOutput.DEBUG_MED_VERBOSE);
				// can't open the connection...let's return null...
				return null;
			}
			DebugOutput.WriteLine("HPDevice: GetTreeDataBegin - Exiting Method", DebugOutput.DEBUG_MED_VERBOSE);
			return RV;
		}


		/// <summary>
		/// When finished with a connection, we want to close it... :)
		/// </summary>
		/// <param name="connectionStream"></param>
		/// <date>10/5/06</date>
		private void GetTreeDataEnd(Stream connectionStream)
		{
			CloseConnection(connectionStream);
		}//--GetTreeDataEnd--

		// Implemented in child classes
		protected virtual Stream OpenUsbConnection(string portName)
		{
			return null;
		}

		/// <summary>
		/// Used to hide away all of the network functionality
		/// 
		/// HPDevice encapsulates the logic to open a TCP stream.
		/// </summary>
		/// <returns></returns>
		/// <date>10/3/06</date>
		private Stream OpenNetworkConnection(string ipAddr, string port, int timeOut)
		{
			DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Enter", DebugOutput.DEBUG_MED_VERBOSE);
			// for the connection..
			TcpStream stream = null;
			
			try
			{
				DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - ipAddr: " + ipAddr + " port: " + port, DebugOutput.DEBUG_MED_VERBOSE);
				// we shouldn't leave the port field blank.  Let's test for it and set it to the default 80
				if ( port.Equals(String.Empty))
				{
					port = "80";
					DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Setting to default 80 port", DebugOutput.DEBUG_MED_VERBOSE);
				}				
				
				// Int32.Parse throws on non-numeric text, and port.Equals above throws on a null
				// port. The catch rethrows so the request methods can answer 904.
				stream = new TcpStream(ipAddr, Int32.Parse(port), timeOut);
				
				DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Finshed Making the TCPStream", DebugOutput.DEBUG_MED_VERBOSE);
			}
			catch ( Exception e )
			{  
				DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - ERROR in making TCPStream", DebugOutput.DEBUG_MED_VERBOSE);
				DebugOutput.WriteLine("HPDevice EXCEPTION: "+e.Message, DebugOutput.DEBUG_MED_VERBOSE);
				//--We need to make sure the caller returns 904
				throw e;
			}
			DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Exit", DebugOutput.DEBUG_MED_VERBOSE);
			return stream;
		}//--OpenNetworkConnection--

		/// <summary>
		/// CloseConnection
		/// 
		/// Handles the closing of any connection to an HP LaserJet Device
		/// </summary>
		/// <param name="connectionStream"></param>
		private void CloseConnection(Stream connectionStream)
		{
			DebugOutput.WriteLine("HPDevice: CloseConnection - Enter", DebugOutput.DEBUG_MED_VERBOSE);
			if ( connectionStream != null )
			{
				try
				{							
					// Close errors are logged and dropped so they cannot replace a response that
					// was already built.
					connectionStream.Close();
				}
				catch( Exception exp )
				{
					DebugOutput.WriteLine("HPDevice: CloseConnection - Exception in closing connection: {0}", DebugOutput.DEBUG_MED_VERBOSE, exp.Message);
				}
			}
			DebugOutput.WriteLine("HPDevice: CloseConnection - Exit", DebugOutput.DEBUG_MED_VERBOSE);
		}//--Close--
		#endregion Supporting Network Functionality
		#endregion Request API

		#region MDP Discover Functionality

		#region Pre-processing helper methods
		/// <summary>
		/// Perform the grunt work
		/// </summary>
		/// <param name="EnumData"></param>
		/// <returns></returns>
		/// <date>10/5/06</date>
		protected ServiceCommunicationObjects.PRINTER_INFORMATION_TRANSPORT_STRUCT ProcessRawEnumData( PRINTER_INFO EnumData )
		{
			DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - Entering.", DebugOutput.DEBUG_MED_VERBOSE);

			// This reads _guid, so the constructor must create the GUID before calling it.
			ServiceCommunicationObjects.PRINTER_INFORMATION_TRANSPORT_STRUCT newStruct = new ServiceCommunicationObjects.PRINTER_INFORMATION_TRANSPORT_STRUCT();
			
			// Set our internal GUID
			newStruct.GUID = _guid;
			
			// Set the attribute field
			newStruct.Attributes = EnumData.Attributes;
			
			newStruct.dwPortNum = EnumData.dwPortNum;
			
			// set the Friendly names
			newStruct.FriendlyNames = new string[2];
			// Two slots are allocated but only the first is filled. The second stays null.
			newStruct.FriendlyNames[0] = EnumData.szPrinterName;
			//Set the IPv6Addresses
			newStruct.IPv6Addresses = EnumData.IPv6Addresses;
			//get the hardware addresses
			newStruct.MacAddress = EnumData.MacAddress;
			//Let's set the drivername
			newStruct.szDriverName = EnumData.szDriverName;
			//Let's set the hostname...stay with me here...
			newStruct.szHostName = EnumData.szHostName;
			// list of ipv4 addresses?
			newStruct.AddressListFromEnumeration = EnumData.AddressList;
			// Set the address to the first item in a list of addresses
			// also look at the persisted data...
			DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - Before IP Addresses.", DebugOutput.DEBUG_MED_VERBOSE);

			// A value persisted under this port name by an earlier DeviceDiscovery wins over the
			// enumerated list. If neither exists, Address stays null and network requests fall
			// back to the first IPv6 address.
			string persistedIP = AppUtilities.GetPersistedValue( EnumData.szPortName, "IPAddress");
			if ( persistedIP != null )
			{
				// this should be the address bit to use
				DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - using persisted IP address: {0}", DebugOutput.DEBUG_MED_VERBOSE, persistedIP);
				newStruct.Address = persistedIP;
			} 
			else if ( EnumData.AddressList != null && newStruct.AddressListFromEnumeration != null && newStruct.AddressListFromEnumeration.Length > 0 )
			{
				// otherwise, let's use the IP address we've collected form enumeration...
				DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - using first IP address from enumeration: {0}", DebugOutput.DEBUG_MED_VERBOSE, newStruct.AddressListFromEnumeration[0]);
				newStruct.Address = newStruct.AddressListFromEnumeration[0];
			}
			
			//Set the portname
			newStruct.szPortName = EnumData.szPortName;
			//Set the printername
			newStruct.szPrinterName = EnumData.szPrinterName;                        

			if ( _connection == ConnectionType.WSD || _connection == ConnectionType.NETWORK )
			{
				newStruct.IsNetworked = true;
			}
			else
				newStruct.IsNetworked = false;

			DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - Exiting.", DebugOutput.DEBUG_MED_VERBOSE);
			return newStruct;
		}//--ProcessRawEnumData--
        
		/// <summary>
		/// DetectConnectionType
		/// </summary>
		/// <date>10/5/06</date>
		protected ConnectionType DetectConnectionType()
		{
			ConnectionType retVal = ConnectionType.Unknown;
			
			//set the attribute to detect USB devices
			string TempPortName = _transportStruct.szPortName.ToLower();
			// The checks run in this order on the lower-cased port name, so a name containing both
			// "usb" and "wsd" is USB. For example, "USB001" gives USB. Any name matching none of
			// the three, including an empty one, gives NETWORK. A null szPortName throws here.
			if ( -1 != TempPortName.IndexOf("usb") )
			{
				retVal = ConnectionType.USB;
				_transportStruct.IsNetworked = false;
			}
			else if ( -1 != TempPortName.IndexOf("wsd") )
			{
				retVal = ConnectionType.WSD;
				_transportStruct.IsNetworked = true;
			}
			else if ( -1 != TempPortName.IndexOf("file") )
			{
				retVal = ConnectionType.FILE;
				_transportStruct.IsNetworked = false;
			}
			else
			{
				retVal = ConnectionType.NETWORK;
				_transportStruct.IsNetworked = true;
			}
			
			return retVal;
		}

		/// <summary>
		/// Perform model info gathering
		/// </summary>
		/// <returns></returns>
		/// <date>10/5/06</date>
		protected abstract bool DoModelInfoGathering();

		#endregion Pre-processing helper methods
		#endregion MDP Discovery Functionality

		#endregion Public Device API
		
		#region XX_HIDE
		/// <summary>
		/// if called this will allow the listener thread to start
		/// Returns false if listener thread not started.
		/// </summary>
		/// <date>6/28/08</date>
		public abstract bool RegisterEventListener();

		/// <summary>
		/// stops listening for device events.
		/// </summary>
		/// <date>6/28/08</date>
		public abstract bool UnregisterEventListener();

        public abstract bool ProcessEvents();

		#region Devcie Object Remoting Infrastructure

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		/// <date>9/4/07</date>
		public override Object InitializeLifetimeService() 
		{ 
			// Returning a null lease indicates infinite lifetime 
			return null; 
		}
		#endregion
		#endregion XX_HIDE
	}
}
