using Com.HP.App.HPToolkit.HPStreams;
using HPServiceCommunicator;
using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Soap;
using System.Threading;
using System.Configuration.Install;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Xml;

namespace CyvoNex
{
    #region Usb Interrupt Event handler classes

    /// <summary>
    /// This class will be the polling function started up from the service.
    /// Every time it wakes up from polling on the USB device, it will
    /// attempt to fire a notification/call-back event for the LEDM device object.
    /// If no device object is attached, no notification/call-back is made.
    /// </summary>
    internal class InterruptEventPoller : MarshalByRefObject
    {
        /// <summary>
        /// A delegate to be fired to a client connected LEDM device when interrupt happens.
        /// </summary>
        public delegate void LEDMUSBEventDel();

        /// <summary>
        /// An instance of the UsbEventDel delegate
        /// </summary>
        private LEDMUSBEventDel myLedmUsbEventDelEvent;

        /// <summary>
        /// The event that can be subscribed to by a LEDM object.
        /// </summary>
        public event LEDMUSBEventDel LEDMUSBEventDelEvent
        {
            // must be thread safe here because the device object may not exist yet after a service restart
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                myLedmUsbEventDelEvent += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                myLedmUsbEventDelEvent -= value;
            }
        }

        /// <summary>
        /// Use this constant for specifying an infinite wait time.
        /// </summary>
        private const UInt32 INFINITE = 0xFFFFFFFF;

        /// <summary>
        /// Use this value for specifying that the WaitForSingleObject() returned when the event was signaled.
        /// </summary>
        private const UInt32 WAIT_OBJECT_0 = 0x00000000;

        /// <summary>
        /// Port name to use for USB connections (i.e. "USB001").
        /// </summary>
        string _portName;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public InterruptEventPoller(string portName)
        {
            _portName = portName;
        }


        /// <summary>
        /// Expose a Win32 API for creating a synchronization object called an event.
        /// This function creates a named or unnamed event object.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr CreateEvent(
            IntPtr lpEventAttributes,	// A pointer to a SECURITY_ATTRIBUTES structure that determines whether the returned 
            // handle can be inherited by child processes. If lpEventAttributes is NULL, the 
            // handle cannot be inherited.
            bool bManualReset,			// If this parameter is TRUE, the function creates a manual-reset event object, which requires 
            //  the use of the ResetEvent() function to set the event state to nonsignaled.
            //
            // If this parameter is FALSE, the function creates an auto-reset event object, and 
            // system automatically resets the event state to nonsignaled after a single waiting 
            // thread has been released.
            bool bInitialState,			// If this parameter is TRUE, the initial state of the event object is signaled; otherwise, it is nonsignaled.
            string lpName				// A pointer to a null-terminated string specifying the name of the event object. The name is limited to MAX_PATH
            // characters, and can contain any character except the backslash (\) path-separator character.
            // Name comparison is case sensitive. If lpName matches the name of an existing named mutex object,
            // this function requests EVENT_ALL_ACCESS access right to the existing event object, and the bManual
            // Reset and bInitial State parameters are ignored because they have already been set by the creating process.
            // If the lpEventAttributes parameter is not NULL, it determines whether the handle can be inherited, 
            // but its security-descriptor member is ignored.
            // If lpName is NULL, the event object is created without a name.
            );

        /// <summary>
        /// Expose a Win32 API for waiting on synchronization objects like the event object.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, ExactSpelling = true)]
        internal static extern UInt32 WaitForSingleObject(
            IntPtr handle,			// HANDLE hObject, HANDLE hEvent
            UInt32 milliseconds		// DWORD dwMilliseconds
            );

        /// <summary>
        /// Poll on the HP USB device for a USB interrupt event.  If one
        /// occurs, then call all out to an LEDM device if one is attached.
        /// </summary>
        public void PollForInterruptEvent()
        {
            // create an interrupt event object
            // now we can wait on the object from different processes
            IntPtr hEvent = CreateEvent(
                IntPtr.Zero,			// lpEventAttributes
                false,					// bManualReset -- TRUE = manual, FALSE = auto
                false,					// bInitialState -- TRUE = signaled, FALSE = nonsignaled
                "InterruptEvent");      // lpszEventName

            // check for null object
            if (hEvent == IntPtr.Zero)
            {
                HPDebug.DebugOutput.WriteLine("Error in InterruptEventPoller(): Could not create the interrupt event.", DebugConstant);
                return;
            }

            HPDebug.DebugOutput.WriteLine("polling for interrupt event...", DebugConstant);

            // Start polling for USB interrupt signal...
            UInt32 res = INFINITE;

            // We'll use the HP driver calls for this same method still, because we need to support
            // the interrupt device driver for releases 1, 2, and 3.  Note: that in FutureDesign R3 and
            // R2 does not support 2 interrupts well at all.
            while (true)
            {
                // Open the device
                if (Com.HP.App.HPToolkit.HPStreams.USBCompStreamsInterface.OpenBulk(_portName))
                {
                    // Make the driver call on this blocking thread...and wait for interrupt to occur.
                    Com.HP.App.HPToolkit.HPStreams.USBCompStreamsInterface.WaitForInterruptEvent(hEvent);

                    // We can close the bulk after we return since the hEvent is read down in the
                    Com.HP.App.HPToolkit.HPStreams.USBCompStreamsInterface.CloseBulk();

                    // See if we get the interrupt event signal...
                    //
                    // wait forever, to stop blocking use CancelIo or CloseHandle.
                    // yep, this should still be working even when the users unplugs us...we should break out
                    // with an error
                    res = WaitForSingleObject(hEvent, INFINITE);

                    // interrupt has occurred
                    if (res == WAIT_OBJECT_0)
                    {
                        HPDebug.DebugOutput.WriteLine("** Great! An interrupt has occurred! **", DebugConstant);
                        // fire a call-back to any attached HP Device (i.e. LEDM).
                        FireLEDMEventToHPDevice(null);
                    }
                    else
                    {
                        HPDebug.DebugOutput.WriteLine("Error! WaitForSingleObject() returned an unexpected result!", DebugConstant);
                    }
                }
                else
                {
                    HPDebug.DebugOutput.WriteLine("Unable to open HPFXBULK device", DebugConstant);
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// This function will be called everytime an Usb interrupt event has been signaled.
        /// </summary>
        public void FireLEDMEventToHPDevice(object stateinfo)
        {
            // If we have any attached clients, fire event...
            LEDMUSBEventDel ledmUsbEvent = myLedmUsbEventDelEvent;
            if (ledmUsbEvent != null && ledmUsbEvent.GetInvocationList().Length > 0)
            {
                // Fire the event...
                ledmUsbEvent();
            }
        }

        /// <summary>
        /// Override the client-sponsored lease time of the .NET Framework remoted object.
        /// </summary>
        /// <returns>Infinite lease time.</returns>
        public override object InitializeLifetimeService()
        {
            // null tells .NET that this object should have infinite lease and never
            // be garbage collected
            return null;
        }

		/// <summary>
		/// Debug level of this class.
		/// </summary>
		public const int DebugConstant = 1;
	}
    #endregion
}
