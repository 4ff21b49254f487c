/*
 * Specializes HPLEDMDevice by setting _port to "8080" and opening USB connections as a
 * MarvelCompositeStream for the given port. The base constructor runs first and _port is
 * overwritten afterwards, so base code that reads _port later sees "8080".
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.IO;
using System.Net.Sockets;
using HPDebug;

namespace CyvoNex
{
    public class HPMarvelLEDMDevice : HPLEDMDevice
    {
        public HPMarvelLEDMDevice(PRINTER_INFO EnumData, string IPAddressOfHost, string emulate, Hashtable syncdClients)
            : base(EnumData, IPAddressOfHost, emulate, syncdClients)
        {
            DebugOutput.WriteLine("HPMarvelLEDMDevice: Constructor - Entering.", 3);
            _port = "8080";
            DebugOutput.WriteLine("HPMarvelLEDMDevice: Constructor - Exiting.", 3);
        }

        /// <summary>
        /// Returns a new MarvelCompositeStream for portName; any failure while building it passes
        /// through the catch and propagates to the caller.
        /// </summary>
        protected override Stream OpenUsbConnection(string portName)
        {
            DebugOutput.WriteLine("HPMarvelLEDMDevice: OpenUsbConnection - Entering Method", 3);
            Stream stream = null;

            try
            {
                if (_is64bit)
                {
                    DebugOutput.WriteLine("HPMarvelLEDMDevice: OpenUsbConnection - Creating LEDM USB stream (64-bit)", 3);
                    stream = new Com.HP.App.HPToolkit.HPStreams.MarvelCompositeStream(portName);
                }
                else
                {
                    DebugOutput.WriteLine("HPMarvelLEDMDevice: OpenUsbConnection - Creating LEDM USB stream (32-bit)", 3);
                    stream = new Com.HP.App.HPToolkit.HPStreams.MarvelCompositeStream(portName);
                }
            }
            catch (Exception e)
            {
                throw (e);
            }

            DebugOutput.WriteLine("HPMarvelLEDMDevice: OpenUsbConnection - Exiting Method", 3);
            return (stream);
        }
    }
}
