/*
 * A plain serializable record of one device for clients: eight of its fields share name and type
 * with fields of PRINTER_INFO, AddressListFromEnumeration has the type of
 * PRINTER_INFO.AddressList, and the other fields hold names, an address, flags and identifying
 * strings.
 */
using System;

namespace CyvoNex.ServiceCommunicationObjects
{
    /// <summary>
    /// What a client learns about one device: the enumeration data and what discovery found.
    /// </summary>
    [Serializable]
    public class PRINTER_INFORMATION_TRANSPORT_STRUCT
    {
        public string GUID;
        public uint Attributes;
        public uint dwPortNum;
        public string[] FriendlyNames;
        public string[] IPv6Addresses;
        public string MacAddress;
        public string szDriverName;
        public string szHostName;
        public string[] AddressListFromEnumeration;
        public string Address;
        public string szPortName;
        public string szPrinterName;
        public bool IsNetworked;
        public bool Connected;
        public bool LedmPrinter;
        public string SerialNumber;
        public string Version;
        public string ModelName;
    }
}
