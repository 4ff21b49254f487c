/*
 * Finds a working address for a printer port and checks that the device answering there is the
 * expected one by comparing MAC addresses. Discover() is the entry point and picks a path by
 * connection type. For network ports it readdresses the shared IHPDevice again and again, trying
 * the current address, a supplied list, the device's stored IPv6 addresses and finally a native
 * MAC lookup, whose results Discover(string) leaves in the discovery fields. Each accepted address
 * is persisted per port under "IPAddress" and each accepted device MAC under "MacAddress", so
 * later runs start from them. WSD ports instead resolve their host from registry entries matched
 * by printer name.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using HPDebug;

namespace CyvoNex
{
    /// <summary>
    /// One instance serves one port, and Discover() changes the device object's address while it
    /// runs, so any other code holding the same IHPDevice sees those interim addresses.
    /// </summary>
    public class DiscoverDevice
    {
        /// <summary>
        /// Device object that is readdressed during discovery; on success it keeps the working
        /// address, and on a failed network or WSD attempt the original address is put back.
        /// </summary>
        private IHPDevice _theDevice;
        private ConnectionType _connectionType;
        private string _portName;
        /// <summary>
        /// Candidate addresses tried in order after the current one fails; when null, the step is
        /// skipped with only a log line.
        /// </summary>
        private string[] _addressList;
        /// <summary>
        /// Expected MAC of the device. When null or empty, the MAC checks accept any device that
        /// reports a MAC; CanDeviceConnect can replace an empty value with the persisted one.
        /// </summary>
        private string _macAddress;
        /// <summary>
        /// Set only by Discover(string), and never true at the same time as _ipv6AddressDiscovered;
        /// the pair says whether _ipv4DiscoveredAddress or _ipv6DiscoveredAddressList holds the
        /// native lookup's result.
        /// </summary>
        private bool _ipv4AddressDiscovered;
        private bool _ipv6AddressDiscovered;
        private string _ipv4DiscoveredAddress;
        private string[] _ipv6DiscoveredAddressList;
        /// <summary>
        /// True only after the last Discover(string) call found exactly one device and read an
        /// address from it.
        /// </summary>
        private bool _isDeviceDiscovered;

        public DiscoverDevice(IHPDevice device, 
                                ConnectionType connectionType, 
                                string portName,
                                string[] addressList, 
                                string macAddress)
        {
            InitializeVars(device, connectionType, portName, addressList, macAddress);
        }

        /// <summary>
        /// Clears the three discovery flags, so a new instance reports no native lookup result
        /// until Discover(string) runs.
        /// </summary>
        private void InitializeVars(IHPDevice device,
                                ConnectionType connectionType,
                                string portName,
                                string[] addressList,
                                string macAddress)
        {
            _theDevice = device;
            _connectionType = connectionType;
            _portName = portName;
            _addressList = addressList;
            _macAddress = macAddress;
            _ipv4AddressDiscovered = false;
            _ipv6AddressDiscovered = false;
            _isDeviceDiscovered = false;
        }

        /// <summary>
        /// Returns true only when a working address was found, or for a FILE port; for network ports
        /// the last good address is also persisted as "IPAddress" under the port name.
        /// </summary>
        public bool Discover()
        {
            string wsdIpAddr;
            string hostName;
            string[] persistedAddresses;
            bool retValue = false;

            // Display entrance...

            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Entering", 1, _portName);
            DebugOutput.WriteLine("   connection type for {0} is: {1}", 3, _portName, _connectionType.ToString());

            // Network or WSD discovery...

            if ((_connectionType == ConnectionType.NETWORK) || (_connectionType == ConnectionType.WSD))
            {
                // Remember the current device address...

                hostName = _theDevice.Address;

                // WSD path: the host comes from the registry by printer name and is accepted only
                // if the device there passes the MAC check. On failure, control falls through to
                // restore the original address and return false; a WSD success persists no
                // "IPAddress" value.
                if (_connectionType == ConnectionType.WSD)
                {
                    // Look up the WSD address...

                    wsdIpAddr = GetWsdIpAddr(_theDevice.PrinterName);

                    // Are we able to locate the IP in the registry?

                    if ((wsdIpAddr != null) && (!wsdIpAddr.Equals(string.Empty)))
                    {
                        // Yep, readdress the object and check connectivity...

                        DebugOutput.WriteLine("      WSD port({0}) IP address discovered: {1}, trying to connect", 1, _portName, wsdIpAddr);
                        // The address must change before the check, because DidDeviceConnect
                        // queries the MAC of the device object at whatever address it currently
                        // holds.
                        _theDevice.SetAddress = wsdIpAddr;
                        if (DidDeviceConnect())
                        {
                            DebugOutput.WriteLine("      WSD port({0}) IP address discovered: {1}", 1, _portName, wsdIpAddr);
                            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                            return (true);
                        }
                    }

                    DebugOutput.WriteLine("   failed to discover IP address via WSD for port {0}", 1, _portName);
                    DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                }
                else
                {
                    DebugOutput.WriteLine("   trying IP addr: {0}, for port {1}", 1, hostName, _portName);

                    // The current address is checked first, and CanDeviceConnect may load a
                    // persisted MAC when none was given. Only if it fails are the fallbacks tried,
                    // in this order: address list, stored IPv6 addresses, native MAC lookup. The
                    // first address that passes returns true.
                    if (!CanDeviceConnect())
                    {
                        // Starting with the known list, check for connectivity by way of IP...

                        if (_addressList != null)
                        {
                            foreach (string address in _addressList)
                            {
                                if ((!address.Equals(string.Empty)) && (!address.Equals(_theDevice.Address)))
                                {
                                    DebugOutput.WriteLine("      trying IP addr: {0}, for port {1}", 1, address, _portName);
                                    _theDevice.SetAddress = address;
                                    if (DidDeviceConnect())
                                    {
                                        DebugOutput.WriteLine("      using IP addr: {0}, for port {1}", 1, address, _portName);

                                        // Persist the discovered IP address...

                                        DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, address, _portName);
                                        // Persisting makes this the port's stored address for
                                        // later runs.
                                        AppUtilities.SetPersistedValue(_portName, "IPAddress", address);
                                        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                                        return (true);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Disco info may not be loaded...

                            DebugOutput.WriteLine("      _addressList is null for port {0}", 1, _portName);
                        }

                        // Try the persisted IPv6 addresses for the device...

                        persistedAddresses = _theDevice.IPv6Addresses;
                        // The native lookup's IPv6 success path below writes its list back to
                        // IPv6Addresses, so addresses found earlier on the same device object are
                        // retried here before a new lookup.
                        if (persistedAddresses != null)
                        {
                            foreach (string address in persistedAddresses)
                            {
                                DebugOutput.WriteLine("      trying persisted IP addr: {0}, for port {1}", 1, address, _portName);
                                // Unlike the list loop, the current address is not skipped here.
                                if (!address.Equals(string.Empty))
                                {
                                    _theDevice.SetAddress = address;
                                    if (DidDeviceConnect())
                                    {
                                        DebugOutput.WriteLine("      using persisted IP addr: {0}, for port {1}", 1, address, _portName);

                                        // Persist the discovered IP address...

                                        DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, address, _portName);
                                        AppUtilities.SetPersistedValue(_portName, "IPAddress", address);
                                        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                                        return (true);
                                    }
                                }
                            }
                        }

                        // Try to discover the device using SDI discover mac function...

                        if (Discover(_macAddress))
                        {
                            // First, try the returned IPv4 address if we find one...

                            if (_ipv4AddressDiscovered)
                            {
                                // Discover(_macAddress) has just run the native lookup; since only
                                // one flag can be set, either the single IPv4 address or the IPv6
                                // list is tried, never both. A null or empty MAC makes the lookup
                                // return false, which ends discovery.
                                _theDevice.SetAddress = _ipv4DiscoveredAddress;
                                DebugOutput.WriteLine("      trying IPv4 addr discovered from MAC address: {0}, for port {1}", 1, _ipv4DiscoveredAddress, _portName);
                                if (DidDeviceConnect())
                                {
                                    DebugOutput.WriteLine("      using IPv4 addr discovered from MAC address: {0}, for port {1}", 1, _ipv4DiscoveredAddress, _portName);

                                    // Persist the discovered IP address...

                                    DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, _ipv4DiscoveredAddress, _portName);
                                    AppUtilities.SetPersistedValue(_portName, "IPAddress", _ipv4DiscoveredAddress);
                                    DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                                    return (true);
                                }
                            }
                            else
                            {
                                // Now try the returned IPv6 address list...

                                if (_ipv6AddressDiscovered)
                                {
                                    // The list comes from splitting a space-separated result, so
                                    // repeated or trailing spaces leave empty entries, which are
                                    // skipped.
                                    foreach (string address in _ipv6DiscoveredAddressList)
                                    {
                                        if (!address.Equals(string.Empty))
                                        {
                                            _theDevice.SetAddress = address;
                                            DebugOutput.WriteLine("      trying IPv6 addr discovered from MAC address: {0}, for port {1}", 1, address, _portName);
                                            if (DidDeviceConnect())
                                            {
                                                DebugOutput.WriteLine("      using IPv6 addr discovered from MAC address: {0}, for port {1}", 1, address, _portName);

                                                // Persist the discovered IP address...

                                                DebugOutput.WriteLine("      persisting IP addr: {0}, for port {1}", 1, address, _portName);
                                                // Storing the whole list lets the stored-IPv6 step
                                                // above try these addresses first on a later call.
                                                _theDevice.IPv6Addresses = _ipv6DiscoveredAddressList;
                                                AppUtilities.SetPersistedValue(_portName, "IPAddress", address);
                                                DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                                                return (true);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // SDI/DLL queries for IP address from MAC address failed...

                            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Discover FAILED: {1}", 1, _portName, _macAddress);
                        }
                    }
                    else
                    {
                        // Device mac address matches...

                        DebugOutput.WriteLine("   using IP addr: {0}, for port {1}", 1, hostName, _portName);
                        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);

                        // Save off the IP address...

                        AppUtilities.SetPersistedValue(_portName, "IPAddress", hostName);

                        // The current address passed the MAC check; it is persisted even if
                        // unchanged, so the stored value tracks what last worked.
                        return (true);
                    }
                }

                // Restore the original address on the object...

                _theDevice.SetAddress = hostName;
            }
            else
            {
                // FILE ports have no address to check and count as discovered.
                if (_connectionType == ConnectionType.FILE)
                {
                    // Non-IP queue type connection...

                    DebugOutput.WriteLine("   using FILE, returing true for port {0}", 1, _portName);
                    DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                    return (true);
                }
                else
                {
                    // USB success depends only on the device's own ping; no address or MAC is
                    // checked.
                    if (_connectionType == ConnectionType.USB)
                    {
                        // Ping the USB device...

                        retValue = _theDevice.USBPing();
                        DebugOutput.WriteLine("   USB device, ping returned {0} for port {1}", 1, retValue.ToString(), _portName);
                        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                        return (retValue);
                    }
                    else
                    {
                        // One we don't know how to re-discover...

                        DebugOutput.WriteLine("   connection type not supported, returing false for port {0}", 1, _portName);
                        DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
                        // Any connection type other than NETWORK, WSD, FILE or USB ends here with
                        // false.
                        return (false);
                    }
                }
            }

            // Disco fails...

            DebugOutput.WriteLine("   device discovery failed, returing false for port {0}", 1, _portName);
            DebugOutput.WriteLine("DiscoverDevice.Discover({0}) Exiting", 1, _portName);
            // Reached only by NETWORK or WSD ports whose attempts all failed, after the original
            // address was restored.
            return (false);
        }

        // Look up the WSD address for the queue/printer by its friendly name in the registry...

        protected string GetWsdIpAddr(string printerName)
        {
            // Walks each subkey under the UMB registry key and matches its FriendlyName to
            // printerName with a case-sensitive exact comparison. It returns the host part of the
            // first match's LocationInformation URI. Returns null if the key is missing or nothing
            // matches; a match whose URI fails to parse is logged and the search continues with
            // the next subkey.
            string[] keyList;
            string locationUri;
            string friendlyName;
            Uri uriPrinter;
            string hostName;

            // Extract the IP address or DNS name from the UMB stem for the match...

            using (Microsoft.Win32.RegistryKey umbKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\IPBusEnumRoot\UMB"))
            {
                if (umbKey != null)
                {
                    // Enumerate all UMB/subkeys...

                    keyList = umbKey.GetSubKeyNames();

                    // For each one extract sub keys...

                    foreach (string umbSubKey in keyList)
                    {
                        // Create the full path...

                        using (Microsoft.Win32.RegistryKey umbPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\IPBusEnumRoot\UMB\" + umbSubKey))
                        {
                            try
                            {
                                if (umbPath != null)
                                {
                                    // Check the printer name...

                                    friendlyName = (string)umbPath.GetValue("FriendlyName");

                                    // Look for a match...

                                    if ((friendlyName != null) && (friendlyName.Equals(printerName)))
                                    {
                                        // Yeah, extract the ip address from the UMB stem...

                                        locationUri = (string)umbPath.GetValue("LocationInformation");
                                        if (locationUri != null)
                                        {
                                            // Pull out the string...

                                            try
                                            {
                                                uriPrinter = new Uri(locationUri);
                                                hostName = uriPrinter.DnsSafeHost;
                                                return hostName;
                                            }
                                            catch (Exception e)
                                            {
                                                DebugOutput.WriteLine("DiscoverDevice.GetWsdIpAddr(): exception parsing Uri ({0}), {1}", 1, locationUri, e.Message);
                                            }
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                if (umbPath != null)
                                {
                                    umbPath.Dispose();
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        // Used for MAC-based connectivity check, will pull the MAC from the persisted values if it is empty...

        protected bool CanDeviceConnect()
        {
            // Only an empty _macAddress triggers the persisted lookup, not a null one, and when
            // nothing is stored the check fails outright. A found value overwrites _macAddress, so
            // every later check in this instance, DidDeviceConnect included, compares against it.
            // From there the test is the same as DidDeviceConnect's.
            string storedMac;

            // Is the macAddress value NOT set?

            if ((_macAddress != null) && (_macAddress.Equals(string.Empty)))
            {
                // Try to get the value from the persisted values...

                DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC address is null, exiting method", 3, _portName);

                storedMac = AppUtilities.GetPersistedValue(_portName, "MacAddress");
                if (storedMac == null)
                {
                    return false;
                }
                _macAddress = storedMac;
            }

            // Does the device return a MAC?

            if (_theDevice.MACSet())
            {
                // Does it match the device that we know about / have discovered?

                if ((String.Compare(ConvertMacAddress(_macAddress),
                    ConvertMacAddress(_theDevice.MAC), true) == 0) ||
                    (_macAddress == null) ||
                    (_macAddress.Equals(string.Empty)))
                {
                    DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC addresses match, exiting method", 3, _portName);

                    // Persist the discovered MAC address...

                    AppUtilities.SetPersistedValue(_portName, "MacAddress", _theDevice.MAC);
                    return true;
                }
            }

            return false;
        }

        // Used for real connectivity check against the known MAC address...

        protected bool DidDeviceConnect()
        {
            // Passes only if the device reports a MAC and either that MAC equals _macAddress after
            // colons are stripped, ignoring case, or _macAddress is null or empty. Example:
            // "00:1a:2b:3c:4d:5e" matches "001A2B3C4D5E". On a pass the device's MAC is persisted
            // for the port, which CanDeviceConnect reads later when its own MAC is empty.
            DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): Entering Method", 3, _portName);

            // Does the device return a MAC?

            if (_theDevice.MACSet())
            {
                // Does it match the device that we know about / have discovered?

                if ((String.Compare(ConvertMacAddress(_macAddress),
                    ConvertMacAddress(_theDevice.MAC), true) == 0) ||
                    (_macAddress == null) ||
                    (_macAddress.Equals(string.Empty)))
                {
                    DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC addresses match, exiting method", 3, _portName);

                    // Persist the discovered MAC address...

                    AppUtilities.SetPersistedValue(_portName, "MacAddress", _theDevice.MAC);
                    return true;
                }
            }

            DebugOutput.WriteLine("         DiscoverDevice.DidDeviceConnect({0}): MAC addresses don't match, exiting method", 3, _portName);
            return false;
        }

        // Strips the : separators from a MAC address...

        protected string ConvertMacAddress(string macAddress)
        {
            // Only ':' is removed; a value without one, null included, comes back unchanged, so
            // "00-1A-2B-3C-4D-5E" does not equal "001A2B3C4D5E" in the callers' comparison.
            StringBuilder macBuilder = new StringBuilder();

            if ((macAddress != null) && (macAddress.Contains(":")))
            {
                string[] macAddressParts = macAddress.Split(':');
                foreach (string addrPart in macAddressParts)
                {
                    macBuilder.Append(addrPart);
                }
            }
            else
                return (macAddress);

            return macBuilder.ToString();
        }

        // Calls out to the disco DLL for discovery of a print device whether we are able to see it or not!

        public bool Discover(string macAddress)
        {

            // Succeeds only for a non-empty MAC, a success code from the native lookup and exactly
            // one discovered device; zero or several devices give false. IPv6 addresses take
            // priority, and IPv4 is queried only when the native code reports that there are no
            // IPv6 addresses.
            bool discoverySucceeded = false;

            // Default the return values...

            _ipv4AddressDiscovered = false;
            // The flags are cleared first so that a failed lookup never leaves an earlier result
            // looking current.
            _ipv6AddressDiscovered = false;
            _isDeviceDiscovered = false;

            try
            {
                // Check params...

                if ((macAddress != null) && (!macAddress.Equals(string.Empty)))
                {
                    // Check if printer is discovered...

                    SDIERR hr = SDI_discoverMAC(macAddress, null, IntPtr.Zero, IntPtr.Zero);
                    if (hr == SDIERR.SDI_SUCCESS)
                    {
                        // Check for a count...

                        int num;
                        hr = SDI_getNumDiscoveredDevices(out num);
                        // The address queries below use device index 0, which is valid only
                        // because exactly one device was found.
                        if (num == 1)
                        {
                            uint bufSize;
                            uint numCopied;

                            // Extract the IP Address from the discovered device at index 0

                            hr = SDI_getIPv6Addresses(0, null, 0, out bufSize, out numCopied);
                            // The first call passes a null buffer of size zero to learn whether
                            // IPv6 addresses exist, and its return code picks the branch.
                            if (hr == SDIERR.SDI_NO_V6_ADDRESSES)
                            {
                                // Get the IP address...

                                hr = SDI_getIPAddress(0, null, 0, out numCopied);
                                // Two-step read: the size-only call reports the needed length in
                                // numCopied, then a StringBuilder with that capacity receives the
                                // address. A length of zero leaves the lookup unsuccessful.
                                if (numCopied > 0)
                                {
                                    uint bufSize1 = numCopied;
                                    StringBuilder ipAddr = new StringBuilder((int)numCopied);
                                    hr = SDI_getIPAddress(0, ipAddr, bufSize1, out numCopied);
                                    if (hr == SDIERR.SDI_SUCCESS)
                                    {
                                        _ipv4DiscoveredAddress = ipAddr.ToString();
                                        _ipv4AddressDiscovered = true;
                                        _ipv6AddressDiscovered = false;
                                        _isDeviceDiscovered = true;
                                        discoverySucceeded = true;
                                    }
                                }
                            }
                            else
                            {
                                // Found IPv6 addresses

                                uint bufSize1 = numCopied;
                                StringBuilder ipAddrs = new StringBuilder((int)numCopied);
                                // This second call fills ipAddrs with a space-separated address
                                // list, which is split below.
                                hr = SDI_getIPv6Addresses(0, ipAddrs, bufSize1, out bufSize, out numCopied);

                                // Check for a good IPv6 addresses...

                                if ((hr == SDIERR.SDI_SUCCESS) && (numCopied > 0))
                                {
                                    // Parse the space-delimited addresses...

                                    _ipv6DiscoveredAddressList = ipAddrs.ToString().Split(' ');
                                    _ipv4AddressDiscovered = false;
                                    _ipv6AddressDiscovered = true;
                                    _isDeviceDiscovered = true;
                                    discoverySucceeded = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a failure to load the native library, is logged and the
                // method returns false.
                DebugOutput.WriteLine("DiscoverDevice.Discover({0}) exception: {1}", 1, _portName, e.Message);
            }

            // Returns true if discovered...

            return (discoverySucceeded);
        }

        /// <summary>
        /// Reflects only the last Discover(string) call; Discover() changes it only through that
        /// call.
        /// </summary>
        public bool IsDeviceDiscovered
        {
            get
            {
                return (_isDeviceDiscovered);
            }
        }

        public string PortName
        {
            get { return _portName; }
        }

        // DLL imports for MAC discovery and general management...

        [DllImport("hpzjcd01.dll")]
        private static extern SDIERR SDI_discoverMAC(string addr, string modelFilter, IntPtr pDiscoveryCallback, IntPtr pPrivateData);

        [DllImport("hpzjcd01.dll")]
        private static extern SDIERR SDI_getNumDiscoveredDevices(out int numDevices);

        /// <summary>
        /// The StringBuilder buffers are marshaled as LPStr, an ANSI buffer that the native call
        /// writes into, so bufSize must not exceed the builder's capacity.
        /// </summary>
        [DllImport("hpzjcd01.dll", CharSet = CharSet.Auto)]
        private static extern SDIERR SDI_getIPAddress(int iDeviceIndex,[MarshalAs(UnmanagedType.LPStr)] StringBuilder addr, uint bufSize, out uint sizeCopied);

        [DllImport("hpzjcd01.dll", CharSet = CharSet.Auto)]
        private static extern SDIERR SDI_getIPv6Addresses(int iDeviceIndex, [MarshalAs(UnmanagedType.LPStr)] StringBuilder addrList, uint bufSize, out uint numAddresses, out uint numCopied);

        // MAC discovery from DLL lib...

        protected enum SDIERR
        {
            /// <summary>
            /// Members count up from 0, so SDI_NO_V6_ADDRESSES is 33. The order must match the
            /// native return codes, because inserting or reordering members changes every later
            /// value.
            /// </summary>
            SDI_SUCCESS = 0,
            SDI_FALSE,
            SDI_SYNTAX_ERROR,
            SDI_GENERAL_ERROR,
            SDI_NETWORK_ERROR,
            SDI_INVALID_INDEX,
            SDI_INVALID_FILE_PATH,
            SDI_INVALID_LANGUAGE,
            SDI_INVALID_FILTER,
            SDI_INVALID_PRINT_PATH,
            SDI_INVALID_JETDIRECT_COMMUNITY_NAME,
            SDI_INVALID_JETDIRECT_PASSWORD,
            SDI_NOT_CONFIGURED_IP,
            SDI_NOT_CONFIGURED_IPX,
            SDI_NOT_CONFIGURED_BINDERY,
            SDI_NOT_CONFIGURED_NDS,
            SDI_NOT_LOGGED_IN,
            SDI_NOT_ENOUGH_CHAR_SPACE,
            SDI_DISCOVERY_IN_PROGRESS,
            SDI_NO_DISCOVERY_IN_PROGRESS,
            SDI_NO_PRINT_PATH_FOUND,
            SDI_BINDERY_NOT_SUPPORTED,
            SDI_NDS_NOT_SUPPORTED,
            SDI_IPX_NOT_SUPPORTED,
            SDI_IP_NOT_SUPPORTED,
            SDI_NDS_ILLEGAL_CONTEXT,
            SDI_NDS_DUPLICATE_OBJECT,
            SDI_NDS_INSUFFICIENT_RIGHTS,
            SDI_PORT_MONITOR_ERROR,
            SDI_DUPLICATE_PORT_NAME,
            SDI_FUNCTION_NOT_SUPPORTED,
            SDI_INVALID_IP,
            SDI_INVALID_TICKET,
            SDI_NO_V6_ADDRESSES
        }
    }
}
