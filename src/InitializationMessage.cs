/*
 * The service publishes one instance of this class and subscribes handlers to its events, and
 * clients call its methods through a remoting proxy. Each method forwards its arguments to the
 * matching event and does nothing else, so all behavior, including filling the ref results, lives
 * in the service's handlers. Results travel back only through the ref parameters, whose final
 * values remoting returns to the caller when the method completes. The object enforces no order of
 * calls; the example client registers first, then sends requests or event registrations, and
 * unregisters last.
 */
using System;
using System.Collections;
using HPServiceCommunicator;

namespace CyvoNex.ServiceCommunicationObjects
{
    /// <summary>
    /// The singleton that the service publishes on its channel. Clients call its methods; each
    /// method raises the event that the service has subscribed to, and hands the ref arguments back.
    /// </summary>
    public class InitializationMessage : MarshalByRefObject
    {
        /// <summary>
        /// Unregister reuses this signature, so OnUnregisterEvent also receives the client GUID and
        /// callback URL.
        /// </summary>
        public delegate void OnFirstRegisterDelegate(String Guid, String URL);
        /// <summary>
        /// With several handlers on one event, each sees the ref values the previous one left, and
        /// the caller receives those left by the last; this holds for every ref-carrying delegate
        /// here.
        /// </summary>
        public delegate void ReturnDeviceListDelegate(ref ArrayList ListOfDevices, ref Boolean ReturnValue);
        public delegate void DeviceCommunicationCallback(string DeviceGuid, DeviceRequest Request, ref DeviceResponse devResponse, ref bool receivedResponse);
        public delegate void HttpGetRequestDelegate(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response, ref Boolean Success);
        public delegate void HttpMultipleGetRequestsDelegate(string DeviceGuid, ArrayList Requests, ref ArrayList Response, ref Boolean Success);
        public delegate void HttpPutRequestDelegate(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response, ref Boolean Success);
        public delegate void HttpPostRequestDelegate(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response, ref Boolean Success);
        public delegate void HttpDeleteRequestDelegate(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response, ref Boolean Success);
        public delegate void ClientForcedEnumeration();
        public delegate void ClientRegisterForEvents(String DeviceGUID, String ClientGUID, ServiceCommunicator.EventTypes[] types, ref Boolean registered);
        public delegate void ClientUpdateEventsForDevice(string DeviceGUID, string ClientGUID, ServiceCommunicator.EventTypes[] types, ref Boolean Registered);
        public delegate void ClientUnregisterForEvents(String DeviceGUID, String ClientGUID, ref Boolean unregistered);
        public delegate void ClientRegisterForConnectionChangeEvents(string ClientGUID);
        public delegate void ClientUnregisterForConnectionChangeEvents(string ClientGUID);

        public event OnFirstRegisterDelegate OnFirstRegisterEvent;
        public event OnFirstRegisterDelegate OnUnregisterEvent;
        public event ReturnDeviceListDelegate ReturnDeviceListEvent;
        public event DeviceCommunicationCallback DeviceCommunicationCallbackEvent;
        public event HttpGetRequestDelegate HttpGetRequestEvent;
        public event HttpMultipleGetRequestsDelegate HttpMultipleGetRequestsEvent;
        public event HttpPutRequestDelegate HttpPutRequestEvent;
        public event HttpPostRequestDelegate HttpPostRequestEvent;
        public event HttpDeleteRequestDelegate HttpDeleteRequestEvent;
        public event ClientForcedEnumeration ClientForcedEnumerationEvent;
        public event ClientRegisterForEvents ClientRegisterForEventsEvent;
        public event ClientUpdateEventsForDevice ClientUpdateEventsForDeviceEvent;
        public event ClientUnregisterForEvents ClientUnregisterForEventsEvent;
        public event ClientRegisterForConnectionChangeEvents ClientRegisterForConnectionChangeEventsEvent;
        public event ClientUnregisterForConnectionChangeEvents ClientUnregisterForConnectionChangeEventsEvent;

        /// <summary>
        /// Registers a client; the service confirms through the callback object at URL.
        /// </summary>
        public void Register(String Guid, String URL)
        {
            // With no subscriber the call returns normally and has no effect; Register gives the
            // client no result to check.
            if (OnFirstRegisterEvent != null)
            {
                OnFirstRegisterEvent(Guid, URL);
            }
        }

        public void Unregister(String Guid, String URL)
        {
            if (OnUnregisterEvent != null)
            {
                OnUnregisterEvent(Guid, URL);
            }
        }

        /// <summary>
        /// Pass a null or empty list: it comes back holding one PRINTER_INFORMATION_TRANSPORT_STRUCT a device.
        /// </summary>
        public void ReturnDeviceList(ref ArrayList ListOfDevices, ref Boolean ReturnValue)
        {
            if (ReturnDeviceListEvent != null)
            {
                // Whatever the handler leaves in ListOfDevices and ReturnValue comes back to the
                // caller; with no handler both stay as passed, which the example client treats as
                // an error because its ReturnValue starts false.
                ReturnDeviceListEvent(ref ListOfDevices, ref ReturnValue);
            }
        }

        public void DeviceCommunication(string DeviceGuid, DeviceRequest Request, ref DeviceResponse devResponse, ref bool receivedResponse)
        {
            if (DeviceCommunicationCallbackEvent != null)
            {
                DeviceCommunicationCallbackEvent(DeviceGuid, Request, ref devResponse, ref receivedResponse);
            }
        }

        public void HttpGetRequest(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response, ref Boolean Success)
        {
            if (HttpGetRequestEvent != null)
            {
                // Response and Success keep the caller's values when no handler is attached; the
                // example client starts Success at false, so a missing handler reads as a failed
                // request. Put, post and delete behave the same way.
                HttpGetRequestEvent(DeviceGuid, Request, ref Response, ref Success);
            }
        }

        /// <summary>
        /// Requests holds DeviceRequest objects; Response comes back with one DeviceResponse each.
        /// </summary>
        public void HttpMultipleGetRequests(string DeviceGuid, ArrayList Requests, ref ArrayList Response, ref Boolean Success)
        {
            if (HttpMultipleGetRequestsEvent != null)
            {
                // The example client sends one request per URI and treats a null Response, a false
                // Success or any null element as failure.
                HttpMultipleGetRequestsEvent(DeviceGuid, Requests, ref Response, ref Success);
            }
        }

        public void HttpPutRequest(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response, ref Boolean Success)
        {
            if (HttpPutRequestEvent != null)
            {
                HttpPutRequestEvent(DeviceGuid, Request, ref Response, ref Success);
            }
        }

        public void HttpPostRequest(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response, ref Boolean Success)
        {
            if (HttpPostRequestEvent != null)
            {
                HttpPostRequestEvent(DeviceGuid, Request, ref Response, ref Success);
            }
        }

        public void HttpDeleteRequest(string DeviceGuid, DeviceRequest Request, ref DeviceResponse Response, ref Boolean Success)
        {
            if (HttpDeleteRequestEvent != null)
            {
                HttpDeleteRequestEvent(DeviceGuid, Request, ref Response, ref Success);
            }
        }

        public void ForceEnumeration()
        {
            if (ClientForcedEnumerationEvent != null)
            {
                // The call returns nothing, so a client that needs the resulting device list must
                // ask for it again with ReturnDeviceList.
                ClientForcedEnumerationEvent();
            }
        }

        public void RegisterForEvents(String DeviceGUID, String ClientGUID, ServiceCommunicator.EventTypes[] types, ref Boolean registered)
        {
            if (ClientRegisterForEventsEvent != null)
            {
                // types lists the event types the client wants for that device; registered tells
                // the caller whether the service accepted, and stays as passed when no handler is
                // attached.
                ClientRegisterForEventsEvent(DeviceGUID, ClientGUID, types, ref registered);
            }
        }

        public void UpdateEventsForDevice(string DeviceGUID, string ClientGUID, ServiceCommunicator.EventTypes[] types, ref Boolean Registered)
        {
            if (ClientUpdateEventsForDeviceEvent != null)
            {
                // Takes the same arguments as RegisterForEvents but is routed to a separate event,
                // so how it differs from a first registration is decided by the service's handler.
                ClientUpdateEventsForDeviceEvent(DeviceGUID, ClientGUID, types, ref Registered);
            }
        }

        public void UnregisterForEvents(String DeviceGUID, String ClientGUID, ref Boolean unregistered)
        {
            if (ClientUnregisterForEventsEvent != null)
            {
                // The example client calls this only after RegisterForEvents reported success, and
                // does not check unregistered.
                ClientUnregisterForEventsEvent(DeviceGUID, ClientGUID, ref unregistered);
            }
        }

        public void RegisterForConnectionChangeEvents(string ClientGUID)
        {
            if (ClientRegisterForConnectionChangeEventsEvent != null)
            {
                // No callback URL is passed here; the example client calls Register before this,
                // so the service already has its URL.
                ClientRegisterForConnectionChangeEventsEvent(ClientGUID);
            }
        }

        public void UnregisterForConnectionChangeEvents(string ClientGUID)
        {
            if (ClientUnregisterForConnectionChangeEventsEvent != null)
            {
                ClientUnregisterForConnectionChangeEventsEvent(ClientGUID);
            }
        }

        /// <summary>
        /// Override the client-sponsored lease time of the .NET Framework remoted object.
        /// </summary>
        /// <returns>Infinite lease time.</returns>
        public override object InitializeLifetimeService()
        {
            // Returning null keeps the published singleton from being disconnected at lease
            // expiry, so clients can keep using a proxy for as long as the service runs.
            return null;
        }
    }
}
