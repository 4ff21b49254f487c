using System;
using System.Collections;
using HPServiceCommunicator;

namespace CyvoNex
{
    /// <summary>
    /// This class will be all the service needs to know about individual registered clients.
    /// It will contain the client's GUID as well as the client's call back function information.
    /// </summary>
    internal class ClientInfo : MarshalByRefObject
    {
        /// <summary>
        /// Default Constructor -- Needed for defining the Client Info
        /// </summary>
        /// <param name="Guid">A Guid identifying this client.</param>
        /// <param name="CCBC">An instance of the client that registered through "HostCallBackFunction".</param>
        /// <param name="URL">URL of the client callback function.</param>
        public ClientInfo(string Guid, ServiceCommunicationObjects.ClientCallBackClass CCBC, string URL)
        {
            // A new client starts with no device registrations and without connection events.
            _guid = Guid;               // Client's GUID identifying this registration
            _callBackObject = CCBC;		// Client's call back object.
            _url = URL;					// Client's call back and remoted object URL.
            _registeredEventingDevices = new Hashtable();   // All devices indentified via GUID and key = GUID, value=EventTypes[]
            _isRegisteredForConnectionEvents = false;       // Set to false because the device is not registered for events.
        }

        /// <summary>
        /// Client's GUID identifying the client.
        /// </summary>
        public string ClientGUID
        {
            get
            {
                return _guid;
            }
        }

        /// <summary>
        /// This method will register the client for device enumeration events across the service.
        /// </summary>
        public bool RegisterForConnectionEvents()
        {
            // This is idempotent: repeat calls change nothing and the result is always true.
            bool ret = true;
            if (_isRegisteredForConnectionEvents == false)
            {
                _isRegisteredForConnectionEvents = true;
            }
            return ret;
        }

        /// <summary>
        /// Whether the client is registered for device enumeration events across the service.
        /// </summary>
        public bool IsRegisteredForConnectionEvents
        {
            get
            {
                return _isRegisteredForConnectionEvents;
            }
        }

        /// <summary>
        /// A timer call is firing this method for a specific client.
        /// 
        /// We want to call back to the remoted object's callback function for
        /// connection changed based on whether the client registered for such a call.
        /// </summary>
        /// <param name="stateInfo">Can hold an information or track the client GUID
        /// if necessary.</param>
        public void ConnectionChangeKickToClient(object stateInfo)
        {
            // Unpack the Packet info...
            ArrayList Data = (ArrayList)stateInfo;
            // stateInfo must be an ArrayList of [device GUID string, ConnectionState]. Any other
            // shape throws on the calling thread before the registration check.
            string MyDeviceGuid = (string)Data[0];
            ServiceCommunicator.ConnectionState MyConnectionState = (ServiceCommunicator.ConnectionState)Data[1];

            // The flag is read at delivery time, so unregistering after the call was scheduled
            // still suppresses it.
            if (_isRegisteredForConnectionEvents == true)
            {
                PassConnectionChangeKick(MyDeviceGuid, MyConnectionState);
            }
        }

        /// <summary>
        /// Pass the kick to the remoted object to the client...
        /// </summary>
        private void PassConnectionChangeKick(string DeviceGuid, ServiceCommunicator.ConnectionState connectionState)
        {
            try
            {
                // Any exception from the client callback, a RemotingException for one, is traced
                // and swallowed and never reaches the caller.
                _callBackObject.ConnectionChangeEventKick(DeviceGuid, connectionState);
            }
            catch(Exception e)
            {
                System.Diagnostics.Trace.WriteLine("ClientInfo.PassConnectionChangeKick() exception: " + e.Message);
            }
        }

        /// <summary>
        /// This method will unregister the client from device enumeration events across the service.
        /// </summary>
        public bool UnregisterForConnectionEvents()
        {
            // Always returns true, even when the client was not registered.
            bool ret = true;
            if (_isRegisteredForConnectionEvents == true)
            {
                _isRegisteredForConnectionEvents = false;
            }
            return ret;
        }
        
        /// <summary>
        /// This method will track what devices from any PID's connected to the service
        /// the client wants to receive events from.  From the client-side perspective,
        /// this function is seen as "RegisterForCallBack".
        /// </summary>
        /// <param name="DeviceGUID">The registration GUID of the device.</param>
        /// <param name="types">A collection (array) of the eventing from a device service object.</param>
        public void RegisterDeviceEvents(string DeviceGUID, 
            ServiceCommunicator.EventTypes[] types)
        {
            // Standard case the device is not registered for events
            if (_registeredEventingDevices.ContainsKey(DeviceGUID) == false)
            {                
                // The first registration for a device wins, and a repeat call with other types is
                // ignored. UpdateRegisteredDeviceEvents is the way to change them. A null GUID
                // throws from ContainsKey.
                _registeredEventingDevices[DeviceGUID] = types;
            }
        }

        /// <summary>
        /// A somewhat misnomer, this method will actually update the events
        /// for a given device such that we can pass the kicks and event over.
        /// 
        /// This method is called when the device add adds service objects for
        /// new events such that we need to update the proxy registration table
        /// and subsequent events that we will forward along.
        /// </summary>
        /// <param name="DeviceGUID">The GUID to the device that the notification of new events occurs.</param>
        /// <param name="types">The collective set of service objectsa and eventing.</param>
        public void UpdateRegisteredDeviceEvents(string DeviceGUID, ServiceCommunicator.EventTypes[] types)
        {
            // Only replaces the types for devices already registered. An unknown GUID is ignored,
            // so this never adds a registration.
            if (_registeredEventingDevices.ContainsKey(DeviceGUID) == true)
            {
                _registeredEventingDevices[DeviceGUID] = types;
            }
        }

        /// <summary>
        /// Debug accessor for logging purposes.
        /// </summary>
        public Hashtable RegisteredEventingDevices
        {
            get
            {
                // This is the live table, not a copy, so changes made through it change routing.
                return _registeredEventingDevices;
            }
        }

        /// <summary>
        /// This function will be called when the client is registered to take notifications on a device.
        /// </summary>
        /// <param name="stateInfo">The details of the notification packet from the device proxy.</param>
        public void KickNotificationFromService(object stateInfo)
        {
            // see if this clienti is registered for the specific device
            EventingPacket listenerDevicePacket = (EventingPacket)stateInfo;
            // A packet reaches the client at most once, because delivery stops at the first match.
            // If A and B are registered and a packet carries both A and B, EventKick runs once.
            if (_registeredEventingDevices.ContainsKey(listenerDevicePacket.DeviceGuid))
            {
                // If a caller registered a null array, iterating it below throws
                // NullReferenceException.
                ServiceCommunicator.EventTypes[] types = (ServiceCommunicator.EventTypes[])_registeredEventingDevices[listenerDevicePacket.DeviceGuid];
                
                // parse the eventing packet and see if this type of event is 
                // registered for this client to take notifications from this device proxy.
                foreach (ServiceCommunicator.EventTypes advEvent in types)
                {
                    foreach (EventingPacket.SubPacket subPacket in listenerDevicePacket.ListOfEvents)
                    {
                        if (subPacket.EventType == advEvent)
                        {
                            EventKick(listenerDevicePacket);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pass the kick to the remoted object to the client...
        /// </summary>
        private void EventKick(EventingPacket DevicePacket)
        {
            try
            {
                // The packet is forwarded whole, including sub-packets of types the client did not
                // register for.
                _callBackObject.EventKick(DevicePacket);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("ClientInfo.PassLEDMKick() exception: " + e.Message);
            }
        }

        /// <summary>
        /// Checks whether a specific device is in the proxy registration table.
        /// </summary>
        /// <param name="DeviceGUID">Guid from the Device's huamn interface adapter interface.</param>
        public bool IsDeviceRegisteredForEvents(string DeviceGUID)
        {
            return _registeredEventingDevices.ContainsKey(DeviceGUID);
        }

        /// <summary>
        /// Method will be called to clear a specific device from the proxy registration table.
        /// </summary>
        /// <param name="DeviceGUID">Guid from the Device's huamn interface adapter interface.</param>
        public void UnregisterDeviceEvents(string DeviceGUID)
        {
            if (_registeredEventingDevices.ContainsKey(DeviceGUID))
            {
                _registeredEventingDevices.Remove(DeviceGUID);
            }
        }

        /// <summary>
        /// This method will be called when there is a new device has been added
        /// to the list of MAIN enumerated devices.  Every client connected and registered
        /// for connection events, will receive call backs from the service.
        /// </summary>
        public void SendEnumerationAddNotice()
        {
            // Failures of the remote call are traced and swallowed, so a failing client never
            // throws to the caller.
            try
            {
                _callBackObject.NotifyClientEnumerationAdd();
            }
            catch (System.Runtime.Remoting.RemotingException re)
            {
                System.Diagnostics.Trace.WriteLine(re.Message);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// This method will be called when there is a device has been removed from the
        /// list of MAIN enumerated devices.  Every client connected and registered
        /// for connection events, will receive call backs from the service.  These call backs
        /// will contain information about the DeviceGUID that list the removed device in the overall
        /// enumeration.
        /// </summary>
        public void SendEnumerationRemoveNotice(string[] removed)
        {
            try
            {
                // removed is passed to the client as is.
                _callBackObject.NotifyClientEnumerationRemove(removed);
            }
            catch (System.Runtime.Remoting.RemotingException re)
            {
                System.Diagnostics.Trace.WriteLine(re.Message);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// This method will be called when when the service is exiting outside of
        /// the device control.
        /// </summary>
        public void SendTerminationNotice()
        {
            try
            {
                // Failures are traced only and are not rethrown.
                _callBackObject.NotifyClientServiceExiting();
            }
            catch (System.Runtime.Remoting.RemotingException re)
            {
                System.Diagnostics.Trace.WriteLine(re.Message);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Override the client-sponsored lease time of the .NET Framework remoted object.
        /// </summary>
        /// <returns>Infinite lease time.</returns>
        public override object InitializeLifetimeService()
        {
            // This tells .NET that this object lives forever, never give him a lease time.
            return null;
        }

        /// <summary>
        /// The GUID of the client that created it...we will have a collection of these.
        /// </summary>
        private string _guid;

        /// <summary>
        /// The reference to the client object.
        /// </summary>
        private ServiceCommunicationObjects.ClientCallBackClass _callBackObject;

        /// <summary>
        /// The URL of the client which can be used to access the "CallBack" call.
        /// </summary>
        private string _url;

		/// <summary>
		/// Internal table of registered eventing objects this client is subscribed to.
		/// 
		/// Key: Device GUID
		/// Value: EventTypes
		/// </summary>
		private Hashtable _registeredEventingDevices;

        /// <summary>
        /// Whether the client is registered for connection events or not.
        /// </summary>
        private bool _isRegisteredForConnectionEvents;
    }
}
