// Plain stand-in for a printer (a device is not rebuilt), used to run CyvoNex here: its web server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Com.HP.App.HPToolkit.HPXML.LEDMObjects;
using Com.HP.App.HPToolkit.HPXML.LEDMObjects.Eventing;
using LedmProtocol = Com.HP.App.HPToolkit.HPXML.LEDMObjects.ProtocolType;

namespace StandInPrinter
{
    /// <summary>
    /// A printer's embedded web server: pages from a folder, held in memory, plus LEDM event
    /// subscriptions and a UDP kick to the subscribers whenever the event table changes.
    /// </summary>
    public class Printer
    {
        private const string SubscriptionPath = "/EventMgmt/SubscriptionList.xml";
        private const string EventTablePath = "/EventMgmt/EventTable.xml";
        private const int IdleTimeout = 60000;

        private readonly string _address;
        private readonly int _port;
        private readonly object _lock = new object();
        private readonly Dictionary<string, byte[]> _pages = new Dictionary<string, byte[]>();
        private readonly List<EventSubscription> _subscriptions = new List<EventSubscription>();
        private readonly List<TcpClient> _connections = new List<TcpClient>();
        private readonly List<string> _requestLog = new List<string>();
        private int _nextId = 1;
        private TcpListener _listener;

        public Printer(string address, int port, string pagesFolder)
        {
            _address = address;
            _port = port;
            string root = Path.GetFullPath(pagesFolder);
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(root.Length).Replace('\\', '/').TrimStart('/');
                _pages["/" + relative] = File.ReadAllBytes(file);
            }
        }

        /// <summary>
        /// Each handled request as "METHOD path", in order (a copy).
        /// </summary>
        public List<string> RequestLog
        {
            get
            {
                lock (_lock)
                {
                    return new List<string>(_requestLog);
                }
            }
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Parse(_address), _port);
            _listener.Start();
            Thread accepting = new Thread(Accept);
            accepting.IsBackground = true;
            accepting.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_lock)
            {
                foreach (TcpClient client in _connections)
                {
                    client.Close();
                }
                _connections.Clear();
            }
        }

        /// <summary>
        /// Sets a page, exactly like an HTTP PUT of that path.
        /// </summary>
        public void SetPage(string path, byte[] content)
        {
            lock (_lock)
            {
                _pages[path] = content;
            }
            if (path == EventTablePath)
            {
                Kick();
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                lock (_lock)
                {
                    _connections.Add(client);
                }
                Thread serving = new Thread(() => Serve(client));
                serving.IsBackground = true;
                serving.Start();
            }
        }

        /// <summary>
        /// Answers requests on one connection until the client closes it or stays idle too long.
        /// </summary>
        private void Serve(TcpClient client)
        {
            try
            {
                client.ReceiveTimeout = IdleTimeout;
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    string requestLine = ReadLine(stream);
                    if (requestLine == null)
                    {
                        break;
                    }
                    if (requestLine.Length == 0)
                    {
                        continue;
                    }
                    int length = 0;
                    string header;
                    // Only a Content-Length header sizes the request body in this stub. A body
                    // sent with chunked Transfer-Encoding is left unread, whereas an HTTP/1.1
                    // server has to accept chunked request bodies.
                    while (!String.IsNullOrEmpty(header = ReadLine(stream)))
                    {
                        int colon = header.IndexOf(':');
                        if (colon > 0 && header.Substring(0, colon).Trim().ToLowerInvariant() == "content-length")
                        {
                            length = Int32.Parse(header.Substring(colon + 1).Trim());
                        }
                    }
                    byte[] body = new byte[length];
                    int read = 0;
                    while (read < length)
                    {
                        int count = stream.Read(body, read, length - read);
                        if (count <= 0)
                        {
                            throw new IOException("connection closed inside a body");
                        }
                        read += count;
                    }

                    string[] parts = requestLine.Split(' ');
                    // The method name is upper-cased here, so this stub answers "get" as GET,
                    // although HTTP method names are case-sensitive.
                    string method = parts[0].ToUpperInvariant();
                    string path = parts.Length > 1 ? parts[1] : "/";
                    int query = path.IndexOf('?');
                    if (query >= 0)
                    {
                        path = path.Substring(0, query);
                    }
                    lock (_lock)
                    {
                        _requestLog.Add(method + " " + path);
                    }
                    byte[] response = Handle(method, path, body);
                    stream.Write(response, 0, response.Length);
                }
            }
            catch (Exception)
            {
                // idle timeout, reset or Stop: just close
            }
            lock (_lock)
            {
                _connections.Remove(client);
            }
            client.Close();
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return line.Length == 0 ? null : line.ToString();
                }
                if (b == '\n')
                {
                    return line.ToString().TrimEnd('\r');
                }
                line.Append((char)b);
            }
        }

        private byte[] Handle(string method, string path, byte[] body)
        {
            if (path == SubscriptionPath || path.StartsWith(SubscriptionPath + "/"))
            {
                string id = path.Length > SubscriptionPath.Length ? path.Substring(SubscriptionPath.Length + 1) : null;
                try
                {
                    return HandleSubscription(method, id, body);
                }
                catch (InvalidOperationException)
                {
                    return Response("400 Bad Request", null, null); // not an EventSubscription
                }
            }
            if (method == "GET")
            {
                byte[] page;
                lock (_lock)
                {
                    _pages.TryGetValue(path, out page);
                }
                return page == null ? Response("404 Not Found", null, null) : Response("200 OK", null, page);
            }
            if (method == "PUT" || method == "POST")
            {
                SetPage(path, body);
                return Response("200 OK", null, null);
            }
            if (method == "DELETE")
            {
                bool removed;
                lock (_lock)
                {
                    removed = _pages.Remove(path);
                }
                return Response(removed ? "200 OK" : "404 Not Found", null, null);
            }
            return Response("405 Method Not Allowed", null, null);
        }

        private byte[] HandleSubscription(string method, string id, byte[] body)
        {
            lock (_lock)
            {
                if (id == null && method == "POST")
                {
                    EventSubscription added = (EventSubscription)Read(typeof(EventSubscription), body);
                    added.SubscriptionId = (_nextId++).ToString();
                    _subscriptions.Add(added);
                    string location = "Location: http://" + _address + ":" + _port + SubscriptionPath + "/" + added.SubscriptionId + "\r\n";
                    return Response("201 Created", location, null);
                }
                if (id == null && method == "GET")
                {
                    SubscriptionList list = new SubscriptionList();
                    list.EventSubscription = _subscriptions.ToArray();
                    return Response("200 OK", null, Write(list));
                }
                EventSubscription found = null;
                foreach (EventSubscription subscription in _subscriptions)
                {
                    if (subscription.SubscriptionId == id)
                    {
                        found = subscription;
                        break;
                    }
                }
                if (found == null)
                {
                    return Response("404 Not Found", null, null);
                }
                if (method == "GET")
                {
                    return Response("200 OK", null, Write(found));
                }
                if (method == "PUT")
                {
                    EventSubscription changed = (EventSubscription)Read(typeof(EventSubscription), body);
                    changed.SubscriptionId = found.SubscriptionId;
                    if (!changed.ProtocolTypeSpecified)
                    {
                        changed.ProtocolType = found.ProtocolType;
                        changed.ProtocolTypeSpecified = found.ProtocolTypeSpecified;
                    }
                    _subscriptions[_subscriptions.IndexOf(found)] = changed;
                    return Response("200 OK", null, null);
                }
                if (method == "DELETE")
                {
                    _subscriptions.Remove(found);
                    return Response("200 OK", null, null);
                }
                return Response("405 Method Not Allowed", null, null);
            }
        }

        /// <summary>
        /// Tells each TCP/IP subscriber, with one UDP datagram, that the event table changed.
        /// </summary>
        private void Kick()
        {
            List<EventSubscription> subscribers;
            lock (_lock)
            {
                subscribers = new List<EventSubscription>(_subscriptions);
            }
            byte[] message = Encoding.ASCII.GetBytes("EventTable changed");
            foreach (EventSubscription subscription in subscribers)
            {
                if (subscription.ProtocolType != LedmProtocol.TcpIp || String.IsNullOrEmpty(subscription.IpAddress)
                    || String.IsNullOrEmpty(subscription.ClientPort))
                {
                    continue;
                }
                try
                {
                    using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse(_address), 0)))
                    {
                        udp.Send(message, message.Length, subscription.IpAddress, Int32.Parse(subscription.ClientPort));
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("{0}:{1}: no kick to {2}:{3}: {4}", _address, _port, subscription.IpAddress, subscription.ClientPort, e.Message);
                }
            }
        }

        private static object Read(Type type, byte[] xml)
        {
            return new XmlSerializer(type).Deserialize(new MemoryStream(xml));
        }

        /// <summary>
        /// The object's XML without declaration or namespaces, as XmlDataModel.ExtractXmlData makes it.
        /// </summary>
        private static byte[] Write(object data)
        {
            return Encoding.UTF8.GetBytes(new XmlText(data).ExtractXmlData());
        }

        private static byte[] Response(string status, string headers, byte[] body)
        {
            int length = body == null ? 0 : body.Length;
            string head = "HTTP/1.1 " + status + "\r\n" + headers + "Content-Length: " + length + "\r\n";
            if (length > 0)
            {
                head += "Content-Type: text/xml\r\n";
            }
            byte[] headBytes = Encoding.ASCII.GetBytes(head + "\r\n");
            byte[] response = new byte[headBytes.Length + length];
            headBytes.CopyTo(response, 0);
            if (length > 0)
            {
                body.CopyTo(response, headBytes.Length);
            }
            return response;
        }

        private class XmlText : XmlDataModel
        {
            private readonly object _data;

            public XmlText(object data)
            {
                _data = data;
            }

            protected override object XmlData
            {
                get { return _data; }
            }
        }
    }
}
