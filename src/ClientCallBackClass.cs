/*
 * The service calls this object through a remoting proxy at the URL a client registered. Each
 * public method hands its arguments unchanged to the event of the same name, so the client program
 * handles only plain .NET events. A method whose event has no handler returns without doing
 * anything. Handlers run on the thread remoting uses to deliver the incoming call, not on the
 * client's main thread, so handlers that share state must synchronize, as the example client does
 * with its console lock.
 */
using System;
using HPServiceCommunicator;

namespace CyvoNex.ServiceCommunicationObjects
{
    /// <summary>
    /// The client's callback object. A client marshals it on its own channel and registers its
    /// URL; the service calls these methods, and each raises an event for the client program.
    /// </summary>
    public class ClientCallBackClass : MarshalByRefObject
    {
        public delegate void NotificationDelegate();
        public delegate void ConnectionChangeDelegate(string DeviceGuid, ServiceCommunicator.ConnectionState connectionState);
        public delegate void EventKickDelegate(EventingPacket DevicePacket);
        public delegate void EnumerationRemoveDelegate(string[] removed);

        public event NotificationDelegate ConfirmWithClientEvent;
        public event ConnectionChangeDelegate ConnectionChangeEventKickEvent;
        public event EventKickDelegate EventKickEvent;
        public event NotificationDelegate NotifyClientEnumerationAddEvent;
        public event EnumerationRemoveDelegate NotifyClientEnumerationRemoveEvent;
        public event NotificationDelegate NotifyClientServiceExitingEvent;

        public void ConfirmWithClient()
        {
            // The null check is needed because raising an event with no subscribers would throw
            // NullReferenceException back across the remoting call to the service; the other
            // methods follow the same pattern.
            if (ConfirmWithClientEvent != null)
            {
                ConfirmWithClientEvent();
            }
        }

        public void ConnectionChangeEventKick(string DeviceGuid, ServiceCommunicator.ConnectionState connectionState)
        {
            if (ConnectionChangeEventKickEvent != null)
            {
                ConnectionChangeEventKickEvent(DeviceGuid, connectionState);
            }
        }

        public void EventKick(EventingPacket DevicePacket)
        {
            if (EventKickEvent != null)
            {
                EventKickEvent(DevicePacket);
            }
        }

        public void NotifyClientEnumerationAdd()
        {
            if (NotifyClientEnumerationAddEvent != null)
            {
                NotifyClientEnumerationAddEvent();
            }
        }

        public void NotifyClientEnumerationRemove(string[] removed)
        {
            if (NotifyClientEnumerationRemoveEvent != null)
            {
                NotifyClientEnumerationRemoveEvent(removed);
            }
        }

        public void NotifyClientServiceExiting()
        {
            if (NotifyClientServiceExitingEvent != null)
            {
                NotifyClientServiceExitingEvent();
            }
        }

        /// <summary>
        /// Override the client-sponsored lease time of the .NET Framework remoted object.
        /// </summary>
        /// <returns>Infinite lease time.</returns>
        public override object InitializeLifetimeService()
        {
            // Without this, the published callback would be disconnected when its lease expired,
            // and later calls from the service, such as event kicks during a long watch, would
            // fail.
            return null;
        }
    }
}
