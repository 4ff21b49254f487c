/*
 * Reads an XML enumeration file into an EnumerationTree with XmlSerializer and turns each of its
 * Device entries into a PRINTER_INFO, exposed through ServiceEnumeration. The constructor does all
 * the work. DynamicObj opens the file through XmlStream, deserializes it and closes the stream.
 * GetFakeEnumTree then copies the fields across. If the file does not exist, nothing is loaded and
 * ServiceEnumeration stays null.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using HPServiceCommunicator;

namespace CyvoNex
{
	/// <summary>
	/// A very simple class that loads the 
	/// default Xml file into the specified object.
	/// </summary>
	
	internal class EnumLoader
	{
        Type DynXmlType;
		string XmlFileName;
        EnumerationTree _enumTree;
        PRINTER_INFO[] _serviceEnum;
        
        public EnumLoader(string PathToFile)
		{
            DynXmlType = Type.GetType("CyvoNex.EnumerationTree");
			XmlFileName = PathToFile;
			FileInfo EnumFile = new FileInfo(PathToFile);

			if (EnumFile.Exists)
			{
                // Deserialization errors are printed and rethrown, so a malformed file makes the
                // constructor itself throw.
                _enumTree = (EnumerationTree)this.DynamicObj;
				
                GetFakeEnumTree();								
			}
		}

        public PRINTER_INFO[] ServiceEnumeration
        {
            get
            {
               return _serviceEnum;
            }
        }

        private void GetFakeEnumTree()
        {
            //Toplevel element... Device

            int deviceCount = _enumTree.Device.Length;
            _serviceEnum = new PRINTER_INFO[deviceCount];
            int eI = 0;

            // Produces one PRINTER_INFO per Device element, in document order, at the same index.
            foreach (EnumerationTreeDevice d in _enumTree.Device)
            {
                PRINTER_INFO ts = new PRINTER_INFO();
                // The address arrays are copied only when their container element was present;
                // otherwise that PRINTER_INFO field keeps its default.
                if (d.IPv4Addresses != null)
                {
                    ts.AddressList = d.IPv4Addresses.IPv4Address;
                }
                // Convert.ToUInt32 throws when the value cannot be represented as an unsigned
                // 32-bit number, and that aborts the constructor.
                ts.Attributes = Convert.ToUInt32(d.Attributes);                
                ts.dwPortNum = Convert.ToUInt32(d.PortNum);                
                if (d.IPv6Addresses != null)
                {
                    ts.IPv6Addresses = d.IPv6Addresses.IPv6Address;
                }
                ts.MacAddress = d.MACAddress;               
                ts.szDriverName = d.DriverName;
                ts.szHostName = d.HostName;
                ts.szIPAddress = d.IPAddress;
                ts.szPortName = d.PortName;
                ts.szPrinterName = d.PrinterName;
                _serviceEnum[eI] = ts;
                eI++;
            }
        }
        
        protected Object DynamicObj
        {
            get
            {
                Stream Data = this.XmlStream;
                try
                {
                    XmlSerializer Serializer = new XmlSerializer(DynXmlType); // Generic XmlType here
                    return Serializer.Deserialize(Data);
                }
                catch (Exception Exc)
                {
                    Console.WriteLine(Exc.Message);
                    throw;
                }
                finally
                {
                    // Runs on success and on failure, so the file handle is released even when
                    // Deserialize throws.
                    Data.Close();
                }
            }
        }
		
        protected Stream XmlStream
        {
            get
            {
                return new FileStream(XmlFileName, 
                    FileMode.Open, FileAccess.Read, FileShare.Read);

            }
        }
    }
}
