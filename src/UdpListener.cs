using System;
using System.Threading;
using System.Collections;
using System.Text;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Net.Sockets;
using System.Net;

namespace CyvoNex
{
    /// <summary>
    /// Single instance that listens on one UDP port and passes each datagram to the registered
    /// devices whose address list contains the sender's address. The device list and thread are
    /// guarded by a reader/writer lock.
    /// </summary>
    public class UdpListener : IUdpListener
    {        
        /// <summary>
        /// Debug level of this class.
        /// </summary>
        private const int DebugConstant = 3;

        /// <summary>
        /// Internal lock object that will control cross thread synchronization in this class.
        /// </summary>
        private System.Threading.ReaderWriterLock _rwLock;

        /// <summary>
        /// Lock timeout for this class -- 1 minute
        /// </summary>
        private TimeSpan _lockTimeOut;

        /// <summary>
        /// <para>
        /// This will keep one copy of the UDP listener object for this service.  
        /// Perhaps, this is overkill and only one instance is ever needed though
        /// we must support multi-instancing eventually across all devices.
        /// </para>
        /// </summary>
        private static UdpListener _instance = new UdpListener();

        /// <summary>
        /// The thread that will do the kicking.
        /// </summary>
        private Thread _udpListeningThread;

        /// <summary>
        /// The UDP Client used to listen to things like HP Device Kick Server UDP Port Activity...
        /// </summary>
        private UdpClient _udpListener;

        /// <summary>
        /// List of HP Devices this listener is listening to kick on.
        /// </summary>
        private ArrayList _deviceList;

        /// <summary>
        /// KickPort used to listen for kicks.
        /// </summary>
        private string _defaultPort = "3911";

        /// <summary>
        /// Warm and fuzzy indcating that the listener is up and running.
        /// </summary>
        private bool _isListening;

        private UdpListener() 
        {
            _rwLock = new ReaderWriterLock();
            // Acquire calls with this timeout throw ApplicationException when it passes. The
            // finally blocks then skip the release because the lock is not held.
            _lockTimeOut = new TimeSpan(0, 1, 0);
            _deviceList = new ArrayList();
            _isListening = false;
        }

        public static IUdpListener Instance()
        {
            // _instance is set by the static initializer, so this normally returns that same
            // object.
            if (_instance == null)
            {
                _instance = new UdpListener();
            }
            return _instance;
        }    

        public void RegisterUdpListener(IHPDevice device)
        {
            HPDebug.DebugOutput.WriteLine("UdpListener: RegisterUdpLister - Entering Method", DebugConstant);
            try
            {
                HPDebug.DebugOutput.WriteLine("UdpListener: RegisterUdpLister() - acquiring writer lock", DebugConstant);
                _rwLock.AcquireWriterLock(_lockTimeOut);

                // A new thread starts when none exists or the previous one has ended, for example
                // after the port could not be bound, so a later registration retries listening.
                if (_udpListeningThread == null || !_udpListeningThread.IsAlive)
                {
                    _udpListeningThread = new Thread(new ThreadStart(DoUdpPortListening));
                    _udpListeningThread.Start();
                }

                // Adding after the start is still covered, because the writer lock makes
                // DoKickToClient wait until the device is in the list.
                if (_deviceList.Contains(device) == false)
                {
                    _deviceList.Add(device);
                }
            }
            finally
            {
                HPDebug.DebugOutput.WriteLine("UdpListener: RegisterUdpLister() - releasing writer lock", DebugConstant);
                if (_rwLock.IsWriterLockHeld == true)
                {
                    _rwLock.ReleaseWriterLock();
                }
            }
            HPDebug.DebugOutput.WriteLine("UdpListener: RegisterUdpLister - Exiting Method", DebugConstant); 
        }

        /// <summary>
        /// Whether the listener is actively listening.
        /// </summary>
        public bool IsListening
        {
            get
            {
                return _isListening;
            }
        }

        /// <summary>
        /// Method is executed in background thread, simply sit and wait and see if we get any
        /// datagrams sent to our listener's port.  Once we get something...parse the data and prepare
        /// it for being passed to the towel HPDevice for acting on it.
        /// 
        /// Also appears wiht this code is that we are essentially double clocking on a receive which may
        /// cause un-necessary CPU usage.
        /// </summary>
        private void DoUdpPortListening()
        {
            HPDebug.DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Entering Method", DebugConstant);

            // The loop ends only through an exception: a SocketException once the client is closed
            // or binding fails, or the abort from UnregisterUdpListener.
            bool interrupted = false;
            try
            {
                try
                {
                    // Setup the listenering endpoint and UDP client...
                    HPDebug.DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Setting up listener on port: " + _defaultPort, DebugConstant);
                    // Binding throws SocketException if the port is in use, and the thread then
                    // ends with _isListening false.
                    _udpListener = new UdpClient(Convert.ToInt32(_defaultPort));
                    IPEndPoint kickClient = new IPEndPoint(IPAddress.Any, Convert.ToInt32(_defaultPort));

                    // Waiting for the kick packet
                    while (interrupted != true)
                    {
                        // The listener is up and running
                        HPDebug.DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Recycling listener on port: {0}", DebugConstant, _defaultPort);
                        _isListening = true;
                        // Blocks until a datagram arrives. kickClient is overwritten with the
                        // sender's endpoint.
                        byte[] buffer = _udpListener.Receive(ref kickClient);

                        string response = @"HTTP/1.1 200 OK";
                        byte[] responseBytes = Encoding.ASCII.GetBytes(response.ToCharArray());
                        // The reply goes to the sender's address on port 8080, not to the port it
                        // sent from, and is sent before the kick is dispatched.
                        _udpListener.Send(responseBytes, responseBytes.Length, kickClient.Address.ToString(), 8080);

                        ASCIIEncoding ascii = new ASCIIEncoding();
                        string packet = ascii.GetString(buffer);
                        
                        // This is where we need to pass the kick to the appropriate device...
                        HPDebug.DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Caught kick from: {0}, on their port: {1}, with message: {2}", DebugConstant, kickClient.Address.ToString(), kickClient.Port.ToString(), packet);
                        
                        // Dispatch runs on the thread pool so the receive loop resumes at once.
                        // The packet text is only logged, and routing uses the sender address
                        // alone.
                        ThreadPool.QueueUserWorkItem(new WaitCallback(this.DoKickToClient), kickClient);
                    }
                }
                catch (SocketException se)
                {
                    HPDebug.DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Exception : " + se.Message, DebugConstant);
                    _isListening = false;
                }
                catch (ThreadAbortException te)
                {
                    // ExceptionState holds the int passed to Abort by UnregisterUdpListener.
                    int magicNumber = (int)te.ExceptionState;
                    HPDebug.DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Exception ThreadAbort: " + te.Message, DebugConstant);
                    HPDebug.DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Exception ThreadAbort -- Magic Number is: " + magicNumber.ToString(), DebugConstant);
                }
            }
            finally
            {
                // Close the UDP Client and reset...
                if (_udpListener != null)
                {
                    // Closing and clearing frees the port so a later thread can bind it again.
                    _udpListener.Close();
                    _udpListener = null;
                }
            }
            HPDebug.DebugOutput.WriteLine("UdpListener: DoUdpPortListening - Exiting Method", DebugConstant);
        }
        
        private void DoKickToClient(object stateInfo)
        {
            HPDebug.DebugOutput.WriteLine("UdpListener: DoKickToClient - Entering Method.", DebugConstant);
            IPEndPoint kickClient = (IPEndPoint)stateInfo;
            HPDebug.DebugOutput.WriteLine("UdpListener: DoKickToClient - Initate Kick Pass to clients for device: " + kickClient.Address.ToString(), DebugConstant);
            try
            {
                HPDebug.DebugOutput.WriteLine("UdpListener: DoKickToClient() - acquiring reader lock", DebugConstant);

                _rwLock.AcquireReaderLock(_lockTimeOut);

                // The reader lock lets several kicks run together while registration changes wait.
                foreach (IHPDevice device in _deviceList)
                {
                    if (device.DeviceAddressList != null)
                    {
                        foreach (string deviceAddress in device.DeviceAddressList)
                        {
                            // This is an exact text match against the sender's address. The break
                            // only ends this device's address list, so every device sharing the
                            // address is kicked.
                            if (deviceAddress.Equals(kickClient.Address.ToString()))
                            {
                                device.CanReceiveKickEvents = true;
                                device.ProcessEvents();
                                break;
                            }
                        }
                    }
                }
            }
            finally
            {
                HPDebug.DebugOutput.WriteLine("UdpListener: DoKickToClient() - releasing reader lock", DebugConstant);
                if (_rwLock.IsReaderLockHeld == true)
                {
                    _rwLock.ReleaseReaderLock();
                }
            }
            HPDebug.DebugOutput.WriteLine("UdpListener: DoKickToClient - Exiting Method.", DebugConstant);
        }

        public void UnregisterUdpListener(IHPDevice device)
        {
            HPDebug.DebugOutput.WriteLine("UdpListener: UnregisterUdpLister - Entering Method", DebugConstant);
            try
            {
                HPDebug.DebugOutput.WriteLine("UdpListener: UnregisterUdpLister() - acquiring writer lock", DebugConstant);
                _rwLock.AcquireWriterLock(_lockTimeOut);

                // Nothing is removed unless a listening thread has been created.
                if (_udpListeningThread != null)
                {
                    if (_deviceList.Contains(device))
                    {
                        _deviceList.Remove(device);
                    }

                    // The last removal aborts the thread and closes the client, which also ends a
                    // pending Receive. Clearing the thread lets the next registration start a new
                    // one.
                    if (_deviceList.Count == 0)
                    {
                        if (_udpListeningThread.IsAlive)
                        {
                            try
                            {
                                // Send magic number 43 to identify that we can be interuupted...
                                int magicNumber = 43;
                                // 43 comes back as ExceptionState in the abort handler of
                                // DoUdpPortListening.
                                _udpListeningThread.Abort(magicNumber);
                                if (_udpListener != null)
                                {
                                    _udpListener.Close();
                                }
                                _udpListeningThread = null;
                                _isListening = false;
                            }
                            catch (Exception e)
                            {
                                // Failures here are only logged, and the writer lock is still
                                // released below.
                                HPDebug.DebugOutput.WriteLine("CRAPPY: " + e.Message, DebugConstant);
                            }
                        }
                    }
                    else
                    {
                        HPDebug.DebugOutput.WriteLine("UdpListener: UnregisterUdpLister - Keeping Thread alive still tracking for " +
                            _deviceList.Count + " devices.", DebugConstant);
                    }
                }
            }
            finally
            {
                HPDebug.DebugOutput.WriteLine("UdpListener: UnregisterUdpLister() - releasing writer lock", DebugConstant);
                if (_rwLock.IsWriterLockHeld == true)
                {
                    _rwLock.ReleaseWriterLock();
                }
            }
            HPDebug.DebugOutput.WriteLine("UdpListener: UnregisterUdpLister - Exiting Method", DebugConstant);
        }
    }
}
