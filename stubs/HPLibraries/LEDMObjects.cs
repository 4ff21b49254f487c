// Small working replacement of the outside LEDM XML object library: event categories, protocol
// types, event subscriptions, event capabilities and the event table, in one plain XML format
// (no namespaces) that the stand-in printer speaks too.
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Com.HP.App.HPToolkit.HPXML.LEDMObjects
{
    public enum Category
    {
        DeviceAlertTableChanged,
        DeviceEmailButtonEvent,
        JobJobEvent,
        DevicePowerUpEvent,
        DeviceScanButtonEvent
    }

    public enum ProtocolType
    {
        TcpIp = 0,
        Udp = 1,
        Usb = 2,
        Hpp = 3
    }

    public class EventList
    {
        public Category[] EventCategory;
    }

    /// <summary>
    /// An object that has an XML form.
    /// </summary>
    public abstract class XmlDataModel
    {
        /// <summary>
        /// The object serialized with XmlSerializer.
        /// </summary>
        protected abstract object XmlData
        {
            get;
        }

        /// <summary>
        /// The object's XML, without a declaration, so that it can travel in any encoding.
        /// </summary>
        public string ExtractXmlData()
        {
            XmlSerializerNamespaces noNamespaces = new XmlSerializerNamespaces();
            noNamespaces.Add(String.Empty, String.Empty);
            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(XmlData.GetType()).Serialize(writer, XmlData, noNamespaces);
            }
            return text.ToString();
        }
    }
}

namespace Com.HP.App.HPToolkit.HPXML.LEDMObjects.Eventing
{
    public class EventSubscription
    {
        public string SubscriptionId;
        public ProtocolType ProtocolType;
        [XmlIgnore]
        public bool ProtocolTypeSpecified;
        public string UsbInterface;
        public string IpAddress;
        public string ClientRelativeUrl;
        public string ClientPort;
        public string RetryDuration;
        public bool PersistSubscription;
        [XmlArrayItem("Category")]
        public Category[] Events;
    }

    public class SubscriptionList
    {
        [XmlElement("EventSubscription")]
        public EventSubscription[] EventSubscription;
    }

    /// <summary>
    /// A subscription to send (new, or a change), or what a device answered: one EventSubscription
    /// or its SubscriptionList.
    /// </summary>
    public class hpLedmEventSubscribe : XmlDataModel
    {
        private EventSubscription _subscription = new EventSubscription();
        private EventSubscription[] _subscriptionList;

        public hpLedmEventSubscribe()
        {
        }

        /// <summary>
        /// Reads xml as the type given: typeof(EventSubscription) or typeof(SubscriptionList).
        /// </summary>
        public hpLedmEventSubscribe(byte[] xml, Type type)
        {
            object data = new XmlSerializer(type).Deserialize(new MemoryStream(xml));
            if (data is SubscriptionList)
            {
                _subscriptionList = ((SubscriptionList)data).EventSubscription;
            }
            else
            {
                _subscription = (EventSubscription)data;
            }
        }

        protected override object XmlData
        {
            get { return _subscription; }
        }

        /// <summary>
        /// ProtocolType is written only when this is set (a new subscription).
        /// </summary>
        public bool ProtocolTypeSupported
        {
            get { return _subscription.ProtocolTypeSpecified; }
            set { _subscription.ProtocolTypeSpecified = value; }
        }

        public ProtocolType ProtocolType
        {
            get { return _subscription.ProtocolType; }
            set { _subscription.ProtocolType = value; }
        }

        public string UsbInterface
        {
            get { return _subscription.UsbInterface; }
            set { _subscription.UsbInterface = value; }
        }

        public string IpAddress
        {
            get { return _subscription.IpAddress; }
            set { _subscription.IpAddress = value; }
        }

        public string ClientRelativeUrl
        {
            get { return _subscription.ClientRelativeUrl; }
            set { _subscription.ClientRelativeUrl = value; }
        }

        public string ClientPort
        {
            get { return _subscription.ClientPort; }
            set { _subscription.ClientPort = value; }
        }

        public string RetryDuration
        {
            get { return _subscription.RetryDuration; }
            set { _subscription.RetryDuration = value; }
        }

        public bool PersistSubscription
        {
            get { return _subscription.PersistSubscription; }
            set { _subscription.PersistSubscription = value; }
        }

        public Category[] Events
        {
            get { return _subscription.Events; }
            set { _subscription.Events = value; }
        }

        public EventSubscription[] SubscriptionList
        {
            get { return _subscriptionList; }
        }

        /// <summary>
        /// The listed subscription with that id, or null.
        /// </summary>
        public Hashtable GetSubscription(string id)
        {
            if (_subscriptionList != null)
            {
                foreach (EventSubscription subscription in _subscriptionList)
                {
                    if (subscription.SubscriptionId == id)
                    {
                        Hashtable values = new Hashtable();
                        values["ProtocolType"] = subscription.ProtocolType;
                        values["UsbInterface"] = subscription.UsbInterface;
                        values["ClientPort"] = subscription.ClientPort;
                        values["ClientRelativeUrl"] = subscription.ClientRelativeUrl;
                        values["IpAddress"] = subscription.IpAddress;
                        values["RetryDuration"] = subscription.RetryDuration;
                        return values;
                    }
                }
            }
            return null;
        }
    }

    public class EventCapabilities
    {
        [XmlArrayItem("Category")]
        public Category[] SupportedEvents;
        public bool EventSubscribeListSupported;
    }

    public class hpLedmEventCapabilities
    {
        private EventCapabilities _capabilities;

        public hpLedmEventCapabilities(byte[] xml)
        {
            _capabilities = (EventCapabilities)new XmlSerializer(typeof(EventCapabilities)).Deserialize(new MemoryStream(xml));
        }

        /// <summary>
        /// Null when the device lists no events.
        /// </summary>
        public Category[] SupportedEventList
        {
            get
            {
                Category[] events = _capabilities.SupportedEvents;
                return ((events == null) || (events.Length == 0)) ? null : events;
            }
        }

        public bool IsEventSubscribeListSupported
        {
            get { return _capabilities.EventSubscribeListSupported; }
        }
    }

    public class EventTable
    {
        [XmlElement("Event")]
        public Event[] Event;
    }

    public class Event
    {
        /// <summary>
        /// "epoch-count".
        /// </summary>
        public string AgingStamp;
        public Category EventCategory;
        [XmlElement("Payload")]
        public Payload[] Payload;
    }

    public class Payload
    {
        public string ResourceURI;
        public string ResourceType;
    }
}
