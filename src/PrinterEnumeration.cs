/*
 * Reads the printers known to the Windows print spooler through EnumPrinters and copies a few
 * fields of each into PRINTER_INFO objects. The PrinterList getter calls EnumPrinters twice, first
 * to learn the buffer size and then to fill an unmanaged buffer, walks the PRINTER_INFO_2 records
 * in that buffer, and frees it whether the call succeeds, fails or throws. Fields that
 * PRINTER_INFO_2 does not supply, such as the port number, addresses and MAC address, are left at
 * their defaults.
 */
using System;
using System.Runtime.InteropServices;
using HPDebug;

namespace CyvoNex
{
    /// <summary>
    /// Lists the printers of the Windows print spooler.
    /// </summary>
    public class PrinterEnumeration
    {
        /// <summary>
        /// Combined in PrinterList into 0x6, asking for printers installed on this machine together
        /// with connections to shared printers.
        /// </summary>
        private const uint PRINTER_ENUM_LOCAL = 0x00000002;
        private const uint PRINTER_ENUM_CONNECTIONS = 0x00000004;

        /// <summary>
        /// Field order and types must match the Win32 PRINTER_INFO_2 layout exactly, because
        /// PtrToStructure reads each record by position; CharSet.Auto matches the character set of
        /// the EnumPrinters import.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct PRINTER_INFO_2
        {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool EnumPrinters(uint Flags, string Name, uint Level, IntPtr pPrinterEnum, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        /// <summary>
        /// The local and connected printers at level 2, or null when the spooler can't be reached.
        /// </summary>
        public static PRINTER_INFO[] PrinterList
        {
            get
            {
                IntPtr buffer = IntPtr.Zero;
                try
                {
                    uint flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
                    uint needed;
                    uint returned;
                    // The first call passes no buffer and size 0, so it fails but sets needed to
                    // the required byte count; its false result is expected and ignored.
                    EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out needed, out returned);
                    // The buffer holds the record array and the strings the records point to, so
                    // it must stay allocated until every record has been read.
                    buffer = Marshal.AllocHGlobal((int)needed);
                    // The second call gets cbBuf equal to needed; on success returned holds the
                    // number of records written.
                    if (!EnumPrinters(flags, null, 2, buffer, needed, out needed, out returned))
                    {
                        DebugOutput.WriteLine("PrinterEnumeration.PrinterList: EnumPrinters failed, error {0}", 1, Marshal.GetLastWin32Error());
                        return null;
                    }

                    PRINTER_INFO[] printers = new PRINTER_INFO[returned];
                    int size = Marshal.SizeOf(typeof(PRINTER_INFO_2));
                    for (int index = 0; index < returned; index++)
                    {
                        // Records lie back to back, so record i starts i times the struct size
                        // past the buffer start; for example, record 2 starts at buffer + 2 ×
                        // size. ToInt64 keeps the address sum from being cut to 32 bits in 64-bit
                        // processes.
                        PRINTER_INFO_2 info = (PRINTER_INFO_2)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + index * size), typeof(PRINTER_INFO_2));
                        printers[index] = new PRINTER_INFO();
                        printers[index].szPrinterName = info.pPrinterName;
                        printers[index].szPortName = info.pPortName;
                        printers[index].szDriverName = info.pDriverName;
                        printers[index].szHostName = info.pServerName;
                        printers[index].Attributes = info.Attributes;
                    }
                    return printers;
                }
                catch (Exception e)
                {
                    // Any exception during enumeration or marshaling is logged and turned into a
                    // null result, the same result as a failed EnumPrinters call.
                    DebugOutput.WriteLine("PrinterEnumeration.PrinterList: print spooler not reachable ({0}): {1}", 1, e.GetType().ToString(), e.Message);
                    return null;
                }
                finally
                {
                    // The check skips freeing when the allocation was never reached; freeing here
                    // covers the success, failure and exception paths alike.
                    if (buffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }
        }
    }
}
