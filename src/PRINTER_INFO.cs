using System;

namespace CyvoNex
{
    /// <summary>
    /// One printer as the enumeration reports it, from the print spooler or from Defaults\Enum.xml.
    /// </summary>
    [Serializable]
    public class PRINTER_INFO
    {
        public uint Attributes;
        public uint dwPortNum;
        public string szPrinterName;
        public string szPortName;
        public string szDriverName;
        public string szHostName;
        public string szIPAddress;
        public string MacAddress;
        public string[] AddressList;
        public string[] IPv6Addresses;
    }
}
