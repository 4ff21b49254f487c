// Example client of the CyvoNex service: opens its own IPC channel for the service's callbacks,
// registers with the service, runs one command, and unregisters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Text;
using System.Threading;
using CyvoNex.ServiceCommunicationObjects;
using HPServiceCommunicator;

namespace CyvoNexClient
{
    public class Program
    {
        /// <summary>
        /// Address of the service's published InitializationMessage. Activator.GetObject only
        /// builds a proxy from it, so an unreachable service first shows up as a RemotingException
        /// when Register is called.
        /// </summary>
        private const string ServiceUrl = "ipc://hpmon/Main.URI";
        /// <summary>
        /// Object URI the callback is published under on this process's own channel; joined with
        /// the port name, it forms the URL given to the service.
        /// </summary>
        private const string CallbackObjectUri = "ClientCallBack.URI";
        private const string Usage =
            "usage: CyvoNexClient list | enumerate | get <device> <uri> | mget <device> <uri> <uri>... | " +
            "put <device> <uri> <file> | post <device> <uri> <file> | delete <device> <uri> | " +
            "watch <seconds> [<device> [<event type>...]]";

        /// <summary>
        /// Callbacks arrive on remoting threads while the main thread may be printing, so every
        /// console write goes through this lock to keep lines whole.
        /// </summary>
        private static readonly object ConsoleLock = new object();
        /// <summary>
        /// Set in Main before RunCommand runs, and shared by RunCommand, Watch, ResolveDevice and
        /// GetDevices.
        /// </summary>
        private static InitializationMessage _service;
        private static string _clientGuid;

        /// <summary>
        /// Exit codes are 2 for bad arguments, 1 for any error reported through Fail, and 0 on
        /// success; errors are caught here so that the service is still told to unregister.
        /// </summary>
        public static int Main(string[] args)
        {
            if (!ArgumentsAreValid(args))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // A fresh GUID for each run gives each client process its own IPC port, so several
            // clients can run at once without their port or channel names clashing.
            string portName = "cyvonexclient-" + Guid.NewGuid().ToString();
            BinaryServerFormatterSinkProvider serverSinkProvider = new BinaryServerFormatterSinkProvider();
            serverSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;
            BinaryClientFormatterSinkProvider clientSinkProvider = new BinaryClientFormatterSinkProvider();
            Hashtable props = new Hashtable();
            props["portName"] = portName;
            props["name"] = portName;
            // One channel serves both directions: its client sink carries calls to the service,
            // and its server side receives the service's callbacks.
            IpcChannel channel = new IpcChannel(props, clientSinkProvider, serverSinkProvider);
            ChannelServices.RegisterChannel(channel, false);

            // Handlers are attached before the object is published, so every callback that arrives
            // after Register is printed.
            ClientCallBackClass callback = new ClientCallBackClass();
            callback.ConfirmWithClientEvent += () => Say("callback: ConfirmWithClient");
            callback.ConnectionChangeEventKickEvent += (guid, state) => Say("callback: ConnectionChangeEventKick " + guid + " " + state);
            callback.EventKickEvent += OnEventKick;
            callback.NotifyClientEnumerationAddEvent += () => Say("callback: NotifyClientEnumerationAdd");
            callback.NotifyClientEnumerationRemoveEvent += removed => Say("callback: NotifyClientEnumerationRemove " + string.Join(" ", removed ?? new string[0]));
            callback.NotifyClientServiceExitingEvent += () => Say("callback: NotifyClientServiceExiting");
            RemotingServices.Marshal(callback, CallbackObjectUri);
            string callbackUrl = "ipc://" + portName + "/" + CallbackObjectUri;

            _clientGuid = Guid.NewGuid().ToString();
            // Set only after Register returns, so a failed Register does not lead to an Unregister
            // in the finally block.
            bool registered = false;
            try
            {
                _service = (InitializationMessage)Activator.GetObject(typeof(InitializationMessage), ServiceUrl);
                _service.Register(_clientGuid, callbackUrl);
                registered = true;
                // Returning from inside try still runs the finally block, so unregistering and
                // removing the channel happen after the command's output.
                return RunCommand(args);
            }
            catch (RemotingException e)
            {
                // Remoting failures, such as a service that isn't running, get a message naming
                // the service address; other exceptions, such as the InvalidOperationException
                // from GetDevices or an I/O error reading a body file, fall to the next handler.
                return Fail("talking to " + ServiceUrl + " failed: " + e.Message);
            }
            catch (Exception e)
            {
                return Fail(e.GetType().Name + ": " + e.Message);
            }
            finally
            {
                if (registered)
                {
                    try
                    {
                        _service.Unregister(_clientGuid, callbackUrl);
                    }
                    catch (Exception e)
                    {
                        // The result of Fail is discarded here, so the exit code chosen in try or
                        // catch stands even when unregistering fails.
                        Fail("could not unregister: " + e.Message);
                    }
                }
                // Runs last because Unregister still needs this channel to reach the service.
                ChannelServices.UnregisterChannel(channel);
            }
        }

        /// <summary>
        /// Checks only the command name, the argument count and watch's seconds; device names, URIs
        /// and event types are checked later against the service. For example, "get dev /x" passes
        /// with three arguments, while "watch -1" fails.
        /// </summary>
        private static bool ArgumentsAreValid(string[] args)
        {
            if (args.Length == 0)
            {
                return false;
            }
            int seconds;
            switch (args[0])
            {
                case "list":
                case "enumerate":
                    return args.Length == 1;
                case "get":
                case "delete":
                    return args.Length == 3;
                case "mget":
                    return args.Length >= 3;
                case "put":
                case "post":
                    return args.Length == 4;
                case "watch":
                    // RunCommand parses args[1] again with int.Parse, which cannot throw because
                    // this check has already succeeded.
                    return args.Length >= 2 && int.TryParse(args[1], out seconds) && seconds >= 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// list, enumerate and watch need no device up front; every other command first resolves
        /// args[1] to a device GUID, sends one or more DeviceRequest objects, and prints each
        /// response's status code and, if present, its body.
        /// </summary>
        private static int RunCommand(string[] args)
        {
            if (args[0] == "list")
            {
                foreach (PRINTER_INFORMATION_TRANSPORT_STRUCT device in GetDevices())
                {
                    Say(string.Join("\t", Show(device.GUID), Show(device.szPortName), Show(device.szPrinterName), Show(device.ModelName), "connected=" + device.Connected));
                }
                return 0;
            }
            if (args[0] == "enumerate")
            {
                _service.ForceEnumeration();
                Say("enumeration requested");
                return 0;
            }
            if (args[0] == "watch")
            {
                return Watch(int.Parse(args[1]), args);
            }

            string deviceGuid = ResolveDevice(args[1]);
            if (deviceGuid == null)
            {
                return Fail("unknown device: " + args[1]);
            }
            // Both branches leave the results in responses, so one check and one print loop serve
            // all request commands.
            ArrayList responses = null;
            bool success = false;
            if (args[0] == "mget")
            {
                ArrayList requests = new ArrayList();
                // Every argument after the device is a URI and gets one request each, in argument
                // order.
                for (int i = 2; i < args.Length; i++)
                {
                    requests.Add(new DeviceRequest(args[i]));
                }
                _service.HttpMultipleGetRequests(deviceGuid, requests, ref responses, ref success);
            }
            else
            {
                // Only put and post have four arguments, so only they send a body, read as text
                // from the file; get and delete send null.
                string body = args.Length == 4 ? File.ReadAllText(args[3]) : null;
                DeviceRequest request = new DeviceRequest(args[2], body, null);
                DeviceResponse response = null;
                switch (args[0])
                {
                    case "get":
                        _service.HttpGetRequest(deviceGuid, request, ref response, ref success);
                        break;
                    case "put":
                        _service.HttpPutRequest(deviceGuid, request, ref response, ref success);
                        break;
                    case "post":
                        _service.HttpPostRequest(deviceGuid, request, ref response, ref success);
                        break;
                    case "delete":
                        _service.HttpDeleteRequest(deviceGuid, request, ref response, ref success);
                        break;
                }
                // Wrapping the single response lets the null check below catch a missing response
                // as well.
                responses = new ArrayList { response };
            }
            // success stays false unless a service handler sets it, so a service with no handler
            // for the request also ends up here.
            if (!success || responses == null || responses.Contains(null))
            {
                return Fail(args[0] + " failed for device " + deviceGuid);
            }
            foreach (DeviceResponse response in responses)
            {
                // The status code is printed as a number, and a non-empty body is decoded as
                // UTF-8.
                Say(((int)response.ResponseCode).ToString());
                if (response.ResponseBuffer != null && response.ResponseBuffer.Length > 0)
                {
                    Say(Encoding.UTF8.GetString(response.ResponseBuffer));
                }
            }
            return 0;
        }

        /// <summary>
        /// args[2], if given, names a device, and args[3] onward name event types; with a device
        /// but no types, every type except UNKNOWN is requested. Without a device, only connection
        /// changes are subscribed.
        /// </summary>
        private static int Watch(int seconds, string[] args)
        {
            string deviceGuid = null;
            List<ServiceCommunicator.EventTypes> types = new List<ServiceCommunicator.EventTypes>();
            if (args.Length > 2)
            {
                deviceGuid = ResolveDevice(args[2]);
                if (deviceGuid == null)
                {
                    return Fail("unknown device: " + args[2]);
                }
                for (int i = 3; i < args.Length; i++)
                {
                    ServiceCommunicator.EventTypes type;
                    // TryParse also accepts numbers and comma lists such as 99 or A,B; IsDefined
                    // rejects any result that isn't a single declared member. Matching is
                    // case-sensitive.
                    if (!Enum.TryParse(args[i], false, out type) || !Enum.IsDefined(typeof(ServiceCommunicator.EventTypes), type))
                    {
                        return Fail("unknown event type: " + args[i] + " (known: " + string.Join(", ", Enum.GetNames(typeof(ServiceCommunicator.EventTypes))) + ")");
                    }
                    types.Add(type);
                }
                if (types.Count == 0)
                {
                    types.AddRange(((ServiceCommunicator.EventTypes[])Enum.GetValues(typeof(ServiceCommunicator.EventTypes)))
                        .Where(type => type != ServiceCommunicator.EventTypes.UNKNOWN));
                }
            }

            // Called before try, so if it throws there is nothing to undo; once it succeeds, the
            // finally block undoes it.
            _service.RegisterForConnectionChangeEvents(_clientGuid);
            bool registeredForEvents = false;
            try
            {
                if (deviceGuid != null)
                {
                    // registeredForEvents stays false if the service refuses or has no handler,
                    // and the finally block then skips UnregisterForEvents.
                    _service.RegisterForEvents(deviceGuid, _clientGuid, types.ToArray(), ref registeredForEvents);
                    if (!registeredForEvents)
                    {
                        // Returning here still runs the finally block, which drops the
                        // connection-change registration.
                        return Fail("the service refused event registration for device " + deviceGuid);
                    }
                }
                Say("watching for " + seconds + " seconds");
                // The main thread just blocks; meanwhile the callback handlers print events on
                // remoting threads. Zero seconds returns at once.
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
            }
            finally
            {
                if (registeredForEvents)
                {
                    bool unregistered = false;
                    // unregistered is required by the ref signature; its value is not checked.
                    _service.UnregisterForEvents(deviceGuid, _clientGuid, ref unregistered);
                }
                _service.UnregisterForConnectionChangeEvents(_clientGuid);
            }
            return 0;
        }

        /// <summary>
        /// A device is named by its GUID or by its port name; returns its GUID, or null when not listed.
        /// </summary>
        private static string ResolveDevice(string name)
        {
            // Fetches a fresh device list for each lookup, and the first device whose GUID or port
            // name matches, ignoring case, wins; a GetDevices failure throws out to Main.
            foreach (PRINTER_INFORMATION_TRANSPORT_STRUCT device in GetDevices())
            {
                if (string.Equals(device.GUID, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(device.szPortName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return device.GUID;
                }
            }
            return null;
        }

        /// <summary>
        /// Throws instead of returning null, so callers need no check; Main reports it as
        /// "InvalidOperationException: the service did not return a device list".
        /// </summary>
        private static ArrayList GetDevices()
        {
            ArrayList devices = null;
            bool success = false;
            _service.ReturnDeviceList(ref devices, ref success);
            if (!success || devices == null)
            {
                throw new InvalidOperationException("the service did not return a device list");
            }
            return devices;
        }

        /// <summary>
        /// Prints "-" for null or empty fields, so each tab-separated column of list output holds a
        /// value.
        /// </summary>
        private static string Show(string value)
        {
            return string.IsNullOrEmpty(value) ? "-" : value;
        }

        /// <summary>
        /// Prints one line per sub-packet, each tagged with the packet's device GUID; a packet with
        /// no event list prints nothing.
        /// </summary>
        private static void OnEventKick(EventingPacket packet)
        {
            if (packet.ListOfEvents == null)
            {
                return;
            }
            foreach (EventingPacket.SubPacket sub in packet.ListOfEvents)
            {
                Say("callback: EventKick " + packet.DeviceGuid + " " + sub.EventType + " " + sub.AgingStamp + " " + sub.ResourceUri);
            }
        }

        /// <summary>
        /// Returns exit code 1, so callers can end with return Fail(...).
        /// </summary>
        private static int Fail(string message)
        {
            Console.Error.WriteLine("error: " + message);
            return 1;
        }

        private static void Say(string line)
        {
            lock (ConsoleLock)
            {
                Console.WriteLine(line);
            }
        }
    }
}
