// Small working replacement of the outside HPServiceCommunicator library: the connection and
// event enums, and the request, response and event packets that cross the service's channel.
using System;
using System.Collections.Generic;

namespace HPServiceCommunicator
{
    public class ServiceCommunicator
    {
        public enum ConnectionState
        {
            NETWORK_CONNECTED,
            NETWORK_DISCONNECTED,
            Disconnected
        }

        public enum EventTypes
        {
            UNKNOWN,
            DeviceAlertTableChanged,
            DeviceEmailButtonEvent,
            JobJobEvent,
            DevicePowerUpEvent,
            DeviceScanButtonEvent
        }
    }

    [Serializable]
    public class DeviceRequest
    {
        public string RequestUri;
        public string Body;
        public string Password;

        /// <summary>
        /// Milliseconds; -1 leaves it to the stream.
        /// </summary>
        public int TimeOut = -1;

        public DeviceRequest(string uri)
            : this(uri, null, null)
        {
        }

        public DeviceRequest(string uri, string body, string password)
        {
            RequestUri = uri;
            Body = body;
            Password = password;
        }
    }

    [Serializable]
    public class DeviceResponse
    {
        /// <summary>
        /// The HTTP status number; DeviceError is the code given when the device does not answer.
        /// </summary>
        public enum ResponseCodeEnum
        {
            Success = 200,
            DeviceError = 904
        }

        public byte[] ResponseBuffer;
        public ResponseCodeEnum ResponseCode;
        public string Location;

        public DeviceResponse(byte[] buffer, string code)
            : this(buffer, code, null)
        {
        }

        public DeviceResponse(byte[] buffer, string code, string location)
        {
            ResponseBuffer = buffer;
            ResponseCode = (ResponseCodeEnum)Int32.Parse(code);
            Location = location;
        }
    }

    [Serializable]
    public class EventingPacket
    {
        [Serializable]
        public class SubPacket
        {
            public ServiceCommunicator.EventTypes EventType;
            public string AgingStamp;
            public string ResourceUri;
            public string ResourceType;

            public SubPacket(ServiceCommunicator.EventTypes eventType, string agingStamp, string resourceUri, string resourceType)
            {
                EventType = eventType;
                AgingStamp = agingStamp;
                ResourceUri = resourceUri;
                ResourceType = resourceType;
            }
        }

        public string DeviceGuid;
        public List<SubPacket> ListOfEvents;

        public EventingPacket(string deviceGuid, List<SubPacket> listOfEvents)
        {
            DeviceGuid = deviceGuid;
            ListOfEvents = listOfEvents;
        }
    }
}
