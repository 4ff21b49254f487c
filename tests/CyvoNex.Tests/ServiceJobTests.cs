/*
 * Tests drive the service from xUnit and check it from outside. Each test builds a ServiceHarness,
 * starts the service, and then reads its log, its device table, the callbacks that reach the
 * registered client, and the requests that local Printer objects record while serving page
 * folders. Printers are started before the discovery or requests that need them, and tests call
 * timer handlers directly through harness.Invoke so they don't wait on timers. Reflection reaches
 * private listener fields where a test needs one. AppUtilities is used through static members, so
 * its persisted per-port values and its savedDate are shared by every test in the process.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using CyvoNex;
using CyvoNex.ServiceCommunicationObjects;
using HPServiceCommunicator;
using StandInPrinter;
using Xunit;

namespace CyvoNex.Tests
{
    /// <summary>
    /// One test a job of the service, run through OnStart, the IPC channel and the stand-in printers.
    /// </summary>
    public class ServiceJobTests
    {
        /// <summary>
        /// Builds a Printer bound to address:port that serves the files under
        /// BaseDir/pages/&lt;pages&gt;, and starts it. The caller owns the printer and must stop it
        /// to free the port. Most tests here stop it in a finally block so that a failed assertion
        /// does not leave the port taken for the next test.
        /// </summary>
        public static Printer StartPrinter(string address, int port, string pages)
        {
            Printer printer = new Printer(address, port, Path.Combine(ServiceHarness.BaseDir, "pages", pages));
            printer.Start();
            return printer;
        }

        /// <summary>
        /// Decodes the whole response body as UTF-8 so that assertions can search it for model
        /// names and addresses.
        /// </summary>
        private static string Text(DeviceResponse response)
        {
            return Encoding.UTF8.GetString(response.ResponseBuffer);
        }

        [Fact]
        public void StartReadsPreferencesAndOpensChannel()
        {
            using (ServiceHarness harness = new ServiceHarness().Start())
            {
                string log = harness.Log;
                Assert.Contains("Value from Pref: AppName - " + harness.AppName, log);
                Assert.Contains("found host IP address of:", log);
                Assert.Contains("Channel was activated successfully", log);
                // The IPC channel shows up as a file named after ChannelUri under /tmp, so the
                // file's presence shows that the channel was opened.
                Assert.True(File.Exists("/tmp/" + harness.ChannelUri));
            }
        }

        [Fact]
        public void StopNotifiesClientsAndClosesChannel()
        {
            using (ServiceHarness harness = new ServiceHarness())
            {
                // The client is registered before Stop so that a receiver exists for the
                // ServiceExiting callback checked below.
                harness.StartAndRegister();
                harness.Stop();
                Assert.True(harness.WaitForCallback("ServiceExiting"));
                Assert.False(harness.Service.IsPipeActivated);
                // Once the channel is closed, any call through the Im proxy must fail. ThrowsAny
                // accepts any exception type, so the test does not depend on which remoting error
                // is raised.
                Assert.ThrowsAny<Exception>(() => harness.Im.ForceEnumeration());
            }
        }

        [Fact]
        public void EnumerationMakesClassPerInheritsNoticesRemovalAndStopsWithoutDevices()
        {
            string unknownKind = "<Device><DriverName>Contoso LaserJet 9000</DriverName><PortName>IP_127.0.0.9</PortName></Device>";
            string unsupported = "<Device><DriverName>Other Driver</DriverName><PortName>IP_127.0.0.10</PortName></Device>";
            using (ServiceHarness harness = new ServiceHarness(ServiceHarness.EnumTree(ServiceHarness.Ledm, ServiceHarness.Plsxml, ServiceHarness.Usb, unknownKind, unsupported)))
            {
                string products = Path.Combine(harness.Root, "Products");
                ServiceHarness.WriteModel(products, "LaserModel9000", "NEWKIND", "Contoso LaserJet 9000");
                // A model without drivers and a list without models are skipped; a list that can't be read
                // fails that enumeration only.
                foreach (string name in new string[] { "NoDrivers", "NoModels", "Broken" })
                {
                    Directory.CreateDirectory(Path.Combine(products, name));
                }
                File.WriteAllText(Path.Combine(products, "NoDrivers", "DriverList.xml"), "<DriverList><Model name=\"NoDrivers\" inherits=\"LEDM\" /></DriverList>");
                File.WriteAllText(Path.Combine(products, "NoModels", "DriverList.xml"), "<DriverList />");
                // The unclosed root element makes this list unreadable. That produces the FATAL
                // ERROR line awaited below.
                File.WriteAllText(Path.Combine(products, "Broken", "DriverList.xml"), "<DriverList>");
                harness.Start();
                Assert.True(ServiceHarness.WaitFor(() => harness.Log.Contains("FATAL ERROR")));
                // The failed enumeration returns; under mono-service an exception out of it ends the process.
                Assert.True(ServiceHarness.WaitFor(() => harness.Log.Contains("DoDeviceEnumeration: Leaving method.")));
                // Removing the unreadable list lets the forced enumeration below succeed.
                File.Delete(Path.Combine(products, "Broken", "DriverList.xml"));
                harness.Register();
                harness.Im.ForceEnumeration();
                // Enumeration runs asynchronously, so the test polls for the count instead of
                // checking it once.
                Assert.True(ServiceHarness.WaitFor(() => harness.Devices.Count == 4));
                Assert.Equal(typeof(HPLEDMDevice), harness.Device("IP_127.0.0.2").GetType());
                Assert.Equal(typeof(HPPLSXMLDevice), harness.Device("IP_127.0.0.3").GetType());
                Assert.Equal(typeof(HPMarvelLEDMDevice), harness.Device("USB001").GetType());
                Assert.Equal(typeof(HPLEDMDevice), harness.Device("IP_127.0.0.9").GetType());

                // The GUID is read before the device is dropped, because Device() returns null for
                // the port afterwards and the removal callback is matched by this GUID.
                string removed = harness.Device("IP_127.0.0.3").DeviceGUID;
                harness.WriteEnum(ServiceHarness.Ledm, ServiceHarness.Usb, unknownKind);
                // Calling the timer handler directly, with a null state, runs one enumeration pass
                // at once.
                harness.Invoke("DeviceEnumerationTimer_Tick", (object)null);
                Assert.True(harness.WaitForCallback("EnumerationRemove " + removed));
                Assert.Null(harness.Device("IP_127.0.0.3"));
                // The channel stays open while at least one device remains.
                Assert.True(harness.Service.IsPipeActivated);

                harness.WriteEnum(unsupported);
                harness.Invoke("DeviceEnumerationTimer_Tick", (object)null);
                // This pass leaves the table empty, since the only entry has a driver that no
                // model supports.
                Assert.True(ServiceHarness.WaitFor(() => harness.Devices.Count == 0));
                harness.Invoke("DeviceEnumerationTimer_Tick", (object)null);
                // The extra tick, run with the table already empty, is followed by ServiceExiting
                // and a closed channel.
                Assert.True(harness.WaitForCallback("ServiceExiting"));
                Assert.False(harness.Service.IsPipeActivated);
            }
        }

        [Fact]
        public void SpoolerEnumerationGivesNoPrintersHere()
        {
            using (ServiceHarness harness = new ServiceHarness())
            {
                // With file enumeration turned off, the service asks the print spooler for
                // devices, which is not reachable here.
                harness.Preferences("EnumerateFromFile", "false");
                harness.Start();
                // The log is read only after UpdateDevicesList has finished. Checking earlier
                // could miss the spooler and null-list lines.
                Assert.True(ServiceHarness.WaitFor(() => harness.Log.Contains("Exiting UpdateDevicesList")));
                Assert.Contains("print spooler not reachable", harness.Log);
                Assert.Contains("TempList was Null", harness.Log);
                Assert.Empty(harness.Devices);
            }
        }

        [Fact]
        public void DiscoveryGathersModelAndMacAndTellsClients()
        {
            using (ServiceHarness harness = new ServiceHarness())
            {
                harness.StartAndRegister();
                harness.Im.RegisterForConnectionChangeEvents(harness.ClientGuid);
                IHPDevice device = harness.Device("IP_127.0.0.2");
                Assert.True(ServiceHarness.WaitFor(() => harness.Log.Contains("DeviceDiscovery(IP_127.0.0.2) - Exiting")));
                Assert.False(device.IsDeviceConnected);

                Printer printer = StartPrinter("127.0.0.2", 8080, "ledm");
                try
                {
                    // A direct tick repeats discovery now that the printer answers on port 8080.
                    harness.Invoke("DeviceDiscoveryTimer_Tick", (object)null);
                    Assert.True(harness.WaitForCallback("ConnectionChange " + device.DeviceGUID + " NETWORK_CONNECTED"));
                    PRINTER_INFORMATION_TRANSPORT_STRUCT info = device.InternalPrinterStruct;
                    Assert.Equal("Contoso LaserJet 1000", info.ModelName);
                    Assert.Equal("CNX1000002", info.SerialNumber);
                    Assert.Equal("2026-08-01", info.Version);
                    Assert.Equal("001B78000002", info.MacAddress);
                    Assert.True(info.Connected);
                    Assert.Equal(new string[] { "127.0.0.2" }, device.DeviceAddressList);
                    // Discovery stores the address and MAC under the port name, not the GUID, so a
                    // later run can read them back through AppUtilities.
                    Assert.Equal("127.0.0.2", AppUtilities.GetPersistedValue("IP_127.0.0.2", "IPAddress"));
                    Assert.Equal("001B78000002", AppUtilities.GetPersistedValue("IP_127.0.0.2", "MacAddress"));

                    // Unregistering here means that reconnecting below must not produce a second
                    // ConnectionChange callback.
                    harness.Im.UnregisterForConnectionChangeEvents(harness.ClientGuid);
                    printer.Stop();
                    bool success;
                    // A request to the stopped printer is what marks the device disconnected; no
                    // timer is involved.
                    harness.Get(device.DeviceGUID, "/DevMgmt/ProductConfigDyn.xml", out success);
                    Assert.False(device.IsDeviceConnected);
                    printer = StartPrinter("127.0.0.2", 8080, "ledm");
                    harness.Invoke("DeviceDiscoveryTimer_Tick", (object)null);
                    Assert.True(ServiceHarness.WaitFor(() => device.IsDeviceConnected));
                    // The pause gives a late callback time to arrive. Assert.Single then proves
                    // that only the first ConnectionChange was delivered.
                    System.Threading.Thread.Sleep(500);
                    Assert.Single(harness.Callbacks, line => line.StartsWith("ConnectionChange"));
                }
                finally
                {
                    printer.Stop();
                }
            }
        }

        [Fact]
        public void ClientRegistersAndUnregisters()
        {
            using (ServiceHarness harness = new ServiceHarness().Start())
            {
                harness.Register();
                // Registration makes the service call the client back once with ConfirmWithClient.
                Assert.True(harness.HasCallback("ConfirmWithClient"));
                Assert.Equal(1, harness.Service.NumClients);
                // Unregister needs both the client GUID and the callback URL used at registration.
                harness.Im.Unregister(harness.ClientGuid, harness.CallbackUrl);
                Assert.Equal(0, harness.Service.NumClients);
                // This registration must fail with an exception and must not be counted as a
                // client.
                Assert.ThrowsAny<Exception>(() => harness.Im.Register("nobody", "ipc://" + harness.ChannelUri + "/nobody.rem"));
                Assert.Equal(0, harness.Service.NumClients);
            }
        }

        [Fact]
        public void DeviceListGoesToClientAndAFilledListIsRefused()
        {
            using (ServiceHarness harness = new ServiceHarness())
            {
                harness.StartAndRegister();
                ArrayList list = null;
                bool success = false;
                // The list is passed in as null; the service fills it and sets success.
                harness.Im.ReturnDeviceList(ref list, ref success);
                Assert.True(success);
                ArrayList ports = new ArrayList();
                foreach (PRINTER_INFORMATION_TRANSPORT_STRUCT info in list)
                {
                    // Each struct's port name and GUID must lead to the same device object, so the
                    // returned list matches the live table.
                    Assert.Same(harness.Device(info.szPortName), harness.Devices[info.GUID]);
                    ports.Add(info.szPortName);
                }
                // The ports are sorted so that the check does not depend on the order of the
                // returned list.
                ports.Sort();
                Assert.Equal(new object[] { "IP_127.0.0.2", "IP_127.0.0.3", "USB001" }, ports.ToArray());

                // A list that already holds entries is refused: success comes back false and the
                // list is not used.
                ArrayList filled = new ArrayList { "mine" };
                harness.Im.ReturnDeviceList(ref filled, ref success);
                Assert.False(success);
            }
        }

        [Fact]
        public void RequestsReachNetworkPrinterThroughTheService()
        {
            Printer printer = StartPrinter("127.0.0.2", 8080, "ledm");
            try
            {
                using (ServiceHarness harness = new ServiceHarness())
                {
                    harness.StartAndRegister();
                    string guid = harness.Device("IP_127.0.0.2").DeviceGUID;
                    bool success;
                    DeviceResponse response = harness.Get(guid, "/DevMgmt/ProductConfigDyn.xml", out success);
                    Assert.True(success);
                    Assert.Equal(DeviceResponse.ResponseCodeEnum.Success, response.ResponseCode);
                    Assert.Contains("Contoso LaserJet 1000", Text(response));

                    ArrayList responses = null;
                    // Responses come back in request order, one for each DeviceRequest.
                    harness.Im.HttpMultipleGetRequests(guid, new ArrayList { new DeviceRequest("/DevMgmt/ProductConfigDyn.xml"), new DeviceRequest("/DevMgmt/IOConfigDyn.xml") }, ref responses, ref success);
                    Assert.True(success);
                    Assert.Equal(2, responses.Count);
                    Assert.Contains("Contoso LaserJet 1000", Text((DeviceResponse)responses[0]));
                    Assert.Contains("001B78000002", Text((DeviceResponse)responses[1]));
                    // A missing page yields a 404 in its own slot, and the next request is still
                    // answered.
                    harness.Im.HttpMultipleGetRequests(guid, new ArrayList { new DeviceRequest("/Missing.xml"), new DeviceRequest("/DevMgmt/IOConfigDyn.xml") }, ref responses, ref success);
                    Assert.Equal(404, (int)((DeviceResponse)responses[0]).ResponseCode);
                    Assert.Contains("001B78000002", Text((DeviceResponse)responses[1]));

                    // Both values are reset so that the assertions below can only pass on what
                    // HttpPutRequest itself sets.
                    response = null;
                    success = false;
                    // The PUT body is stored by the printer at that path, so the GET below returns
                    // it unchanged.
                    harness.Im.HttpPutRequest(guid, new DeviceRequest("/Test/Page.xml", "<Page>1</Page>", null), ref response, ref success);
                    Assert.True(success);
                    Assert.Equal(200, (int)response.ResponseCode);
                    Assert.Equal("<Page>1</Page>", Text(harness.Get(guid, "/Test/Page.xml", out success)));
                    harness.Im.HttpPostRequest(guid, new DeviceRequest("/Test/Other.xml", "<Page>2</Page>", "secret"), ref response, ref success);
                    Assert.Equal(200, (int)response.ResponseCode);
                    // After the DELETE, the same path answers 404, which shows the page was
                    // removed on the printer.
                    harness.Im.HttpDeleteRequest(guid, new DeviceRequest("/Test/Page.xml"), ref response, ref success);
                    Assert.Equal(200, (int)response.ResponseCode);
                    Assert.Equal(404, (int)harness.Get(guid, "/Test/Page.xml", out success).ResponseCode);

                    response = null;
                    success = false;
                    harness.Im.DeviceCommunication(guid, new DeviceRequest("/DevMgmt/DiscoveryTree.xml"), ref response, ref success);
                    Assert.True(success);
                    Assert.Equal(200, (int)response.ResponseCode);

                    // The printer's own request log proves that the POST and DELETE reached it
                    // rather than being answered inside the service.
                    Assert.Contains("POST /Test/Other.xml", printer.RequestLog);
                    Assert.Contains("DELETE /Test/Page.xml", printer.RequestLog);
                }
            }
            finally
            {
                printer.Stop();
            }
        }

        [Fact]
        public void UnknownDeviceGuidGivesFalse()
        {
            using (ServiceHarness harness = new ServiceHarness())
            {
                harness.StartAndRegister();
                // success starts as true so that the false below must come from the call itself.
                bool success = true;
                // With no device for the GUID, Get returns null instead of a response object.
                Assert.Null(harness.Get("no-such-device", "/DevMgmt/ProductConfigDyn.xml", out success));
                Assert.False(success);
                DeviceResponse response = null;
                success = true;
                harness.Im.DeviceCommunication("no-such-device", new DeviceRequest("/"), ref response, ref success);
                Assert.False(success);
            }
        }

        [Fact]
        public void GetsComeFromEmulationFiles()
        {
            using (ServiceHarness harness = new ServiceHarness(ServiceHarness.EnumTree(ServiceHarness.Ledm)))
            {
                // No Printer is started in this test, so the body below can only come from this
                // file under the model's hp folder.
                Directory.CreateDirectory(Path.Combine(harness.Root, "Products", "LaserModel1000", "hp"));
                File.WriteAllText(Path.Combine(harness.Root, "Products", "LaserModel1000", "hp", "ProductConfigDyn.xml"), "<Emulated/>");
                harness.StartAndRegister(1);
                string guid = harness.Device("IP_127.0.0.2").DeviceGUID;
                bool success;
                DeviceResponse response = harness.Get(guid, "/DevMgmt/ProductConfigDyn.xml", out success);
                Assert.Equal(200, (int)response.ResponseCode);
                Assert.Equal("<Emulated/>", Text(response));
                // A page with no file gives 404 rather than a device error.
                Assert.Equal(404, (int)harness.Get(guid, "/DevMgmt/IOConfigDyn.xml", out success).ResponseCode);

                ArrayList responses = null;
                // Emulated multi-get keeps one response for each request, in order: the file's 200
                // first, then the missing page's 404.
                harness.Im.HttpMultipleGetRequests(guid, new ArrayList { new DeviceRequest("/DevMgmt/ProductConfigDyn.xml"), new DeviceRequest("/Missing.xml") }, ref responses, ref success);
                Assert.Equal(2, responses.Count);
                Assert.Equal(200, (int)((DeviceResponse)responses[0]).ResponseCode);
                Assert.Equal(404, (int)((DeviceResponse)responses[1]).ResponseCode);
            }
        }

        [Fact]
        public void PrinterThatIsDownAnswers904AndIsMarkedDisconnected()
        {
            Printer printer = StartPrinter("127.0.0.2", 8080, "ledm");
            using (ServiceHarness harness = new ServiceHarness())
            {
                harness.StartAndRegister();
                // ConnectedDevice supplies a device already marked connected, so the test can
                // watch the flag fall.
                IHPDevice device = harness.ConnectedDevice("IP_127.0.0.2");
                printer.Stop();
                bool success;
                DeviceResponse response = harness.Get(device.DeviceGUID, "/DevMgmt/ProductConfigDyn.xml", out success);
                // The call itself succeeds; the failure to reach the printer is reported inside
                // the response code instead.
                Assert.True(success);
                Assert.Equal(DeviceResponse.ResponseCodeEnum.DeviceError, response.ResponseCode);
                Assert.False(device.IsDeviceConnected);
                // Both the device flag and the copy in its transport struct are cleared.
                Assert.False(device.InternalPrinterStruct.Connected);
            }
        }

        [Fact]
        public void UsbPrinterAnswersThroughItsStream()
        {
            // The variable sends USB001's stream to a TCP endpoint where a Printer serves the
            // "usb" pages. It is process-wide, so the finally block clears it for the other tests.
            Environment.SetEnvironmentVariable("USBSTREAM_USB001", "127.0.0.4:8080");
            Printer printer = StartPrinter("127.0.0.4", 8080, "usb");
            try
            {
                using (ServiceHarness harness = new ServiceHarness())
                {
                    harness.StartAndRegister();
                    IHPDevice device = harness.ConnectedDevice("USB001");
                    Assert.Equal("Contoso LaserJet 3000", device.InternalPrinterStruct.ModelName);
                    bool success;
                    Assert.Equal(200, (int)harness.Get(device.DeviceGUID, "/DevMgmt/DiscoveryTree.xml", out success).ResponseCode);
                    // The printer's log shows that the request travelled through the USB stream to
                    // the printer.
                    Assert.Contains("GET /DevMgmt/DiscoveryTree.xml", printer.RequestLog);
                }
            }
            finally
            {
                printer.Stop();
                Environment.SetEnvironmentVariable("USBSTREAM_USB001", null);
            }
        }

        [Fact]
        public void ClientForcedEnumerationAddsNewPrinters()
        {
            using (ServiceHarness harness = new ServiceHarness(ServiceHarness.EnumTree(ServiceHarness.Ledm)))
            {
                harness.StartAndRegister(1);
                // The enumeration file now adds the PLSXML entry to the single LEDM one.
                harness.WriteEnum(ServiceHarness.Ledm, ServiceHarness.Plsxml);
                harness.Im.ForceEnumeration();
                Assert.True(ServiceHarness.WaitFor(() => harness.Device("IP_127.0.0.3") != null));
                // A new device is announced to the registered client with an EnumerationAdd
                // callback.
                Assert.True(harness.WaitForCallback("EnumerationAdd"));
            }
        }

        private static IHPDevice RegisterForJobEvents(ServiceHarness harness)
        {
            // Event registration is attempted only after the device is connected.
            IHPDevice device = harness.ConnectedDevice("IP_127.0.0.2");
            bool registered = false;
            harness.Im.RegisterForEvents(device.DeviceGUID, harness.ClientGuid, new ServiceCommunicator.EventTypes[] { ServiceCommunicator.EventTypes.JobJobEvent }, ref registered);
            // Both the ref result and the device's own flag must show the registration.
            Assert.True(registered);
            Assert.True(device.IsRegisteredForEvents);
            return device;
        }

        /// <summary>
        /// Builds an event table with one JobJobEvent entry for each aging stamp, all pointing at
        /// /Jobs/JobList/2. For example, EventTable("1-3", "1-4") yields two Event elements with
        /// those stamps.
        /// </summary>
        private static string EventTable(params string[] agingStamps)
        {
            string table = "<EventTable>";
            foreach (string agingStamp in agingStamps)
            {
                table += "<Event><AgingStamp>" + agingStamp + "</AgingStamp><EventCategory>JobJobEvent</EventCategory>"
                    + "<Payload><ResourceURI>/Jobs/JobList/2</ResourceURI><ResourceType>Job</ResourceType></Payload></Event>";
            }
            return table + "</EventTable>";
        }

        [Fact]
        public void EventRegistrationPostsOrFindsSubscriptionAndLastUnregistrationDeletesIt()
        {
            Printer printer = StartPrinter("127.0.0.2", 8080, "ledm");
            try
            {
                using (ServiceHarness first = new ServiceHarness(ServiceHarness.EnumTree(ServiceHarness.Ledm)))
                {
                    first.StartAndRegister(1);
                    RegisterForJobEvents(first);
                    // The first registration creates the printer's subscription with exactly one
                    // POST.
                    Assert.Single(printer.RequestLog, "POST /EventMgmt/SubscriptionList.xml");

                    // A second service on this host finds the subscription of the first.
                    using (ServiceHarness harness = new ServiceHarness(ServiceHarness.EnumTree(ServiceHarness.Ledm)))
                    {
                        harness.StartAndRegister(1);
                        IHPDevice device = RegisterForJobEvents(harness);
                        Assert.Contains("GET /EventMgmt/SubscriptionList.xml", printer.RequestLog);
                        // The second service reads the subscription list and reuses the entry it
                        // finds, so the POST count stays at one.
                        Assert.Single(printer.RequestLog, "POST /EventMgmt/SubscriptionList.xml");

                        bool unregistered = false;
                        // Unregistering this service's only client from the device ends with a
                        // DELETE of subscription 1 on the printer.
                        harness.Im.UnregisterForEvents(device.DeviceGUID, harness.ClientGuid, ref unregistered);
                        Assert.True(unregistered);
                        Assert.False(device.IsRegisteredForEvents);
                        Assert.Contains("DELETE /EventMgmt/SubscriptionList.xml/1", printer.RequestLog);
                    }
                }
            }
            finally
            {
                printer.Stop();
            }
        }

        [Fact]
        public void NewerAgingStampKicksClientsRegisteredForItsEventType()
        {
            Printer printer = StartPrinter("127.0.0.2", 8080, "ledm");
            try
            {
                using (ServiceHarness harness = new ServiceHarness(ServiceHarness.EnumTree(ServiceHarness.Ledm)))
                {
                    harness.StartAndRegister(1);
                    IHPDevice device = RegisterForJobEvents(harness);

                    // The 10 s event timer reads the table; no stamp is stored yet, so 1-1 is new.
                    Assert.True(ServiceHarness.WaitFor(() => harness.Kicks.Count == 1, 15000));
                    // A kick carries the device GUID and a list of subpackets. The first subpacket
                    // holds the stamp and resource from the printer's default event table.
                    EventingPacket.SubPacket kicked = harness.Kicks[0].ListOfEvents[0];
                    Assert.Equal(device.DeviceGUID, harness.Kicks[0].DeviceGuid);
                    Assert.Equal(ServiceCommunicator.EventTypes.JobJobEvent, kicked.EventType);
                    Assert.Equal("1-1", kicked.AgingStamp);
                    Assert.Equal("/Jobs/JobList/1", kicked.ResourceUri);

                    // Processing the same table again must not kick, because its stamp 1-1 is now
                    // stored.
                    device.ProcessEvents();
                    System.Threading.Thread.Sleep(500);
                    Assert.Single(harness.Kicks);

                    bool registered = false;
                    // The client's registration is switched to power-up events only, so the job
                    // event in the next table is not of interest to it.
                    harness.Im.UpdateEventsForDevice(device.DeviceGUID, harness.ClientGuid, new ServiceCommunicator.EventTypes[] { ServiceCommunicator.EventTypes.DevicePowerUpEvent }, ref registered);
                    Assert.True(registered);
                    printer.SetPage("/EventMgmt/EventTable.xml", Encoding.UTF8.GetBytes(EventTable("1-2")));
                    // The 1-2 stamp is still read and persisted under the port name even though no
                    // client wants its event type.
                    Assert.True(ServiceHarness.WaitFor(() => AppUtilities.GetPersistedValue("IP_127.0.0.2", "AgingStamp") == "1-2"));
                    System.Threading.Thread.Sleep(500);
                    Assert.Single(harness.Kicks);

                    // A table with two matching events is one kick.
                    harness.Im.UpdateEventsForDevice(device.DeviceGUID, harness.ClientGuid, new ServiceCommunicator.EventTypes[] { ServiceCommunicator.EventTypes.JobJobEvent }, ref registered);
                    printer.SetPage("/EventMgmt/EventTable.xml", Encoding.UTF8.GetBytes(EventTable("1-3", "1-4")));
                    // The table holds two new job events, 1-3 and 1-4, but the count rises by one
                    // only, to 2 in total.
                    Assert.True(ServiceHarness.WaitFor(() => harness.Kicks.Count == 2, 15000));
                    System.Threading.Thread.Sleep(500);
                    Assert.Equal(2, harness.Kicks.Count);
                }
            }
            finally
            {
                printer.Stop();
            }
        }

        [Fact]
        public void UdpKickFromPrinterProcessesItsEvents()
        {
            Printer printer = StartPrinter("127.0.0.2", 8080, "ledm");
            try
            {
                using (ServiceHarness harness = new ServiceHarness(ServiceHarness.EnumTree(ServiceHarness.Ledm)))
                {
                    harness.StartAndRegister(1);
                    IHPDevice device = RegisterForJobEvents(harness);
                    // The shared listener must be bound before the table changes, or the printer's
                    // notice could be missed.
                    Assert.True(ServiceHarness.WaitFor(() => UdpListener.Instance().IsListening));

                    printer.SetPage("/EventMgmt/EventTable.xml", Encoding.UTF8.GetBytes(EventTable("2-7")));
                    Assert.True(ServiceHarness.WaitFor(() => harness.Kicks.Exists(packet => packet.ListOfEvents[0].AgingStamp == "2-7"), 5000));
                    Assert.True(device.CanReceiveKickEvents);
                    // This log line shows that the UDP kick from the printer was caught.
                    Assert.Contains("Caught kick from: 127.0.0.2", harness.Log);
                }
            }
            finally
            {
                printer.Stop();
            }

            // A listener whose thread ended on a socket error (its port taken) starts again at the next registration.
            UdpListener listener = (UdpListener)Activator.CreateInstance(typeof(UdpListener), true);
            FieldInfo thread = typeof(UdpListener).GetField("_udpListeningThread", BindingFlags.Instance | BindingFlags.NonPublic);
            Socket taken = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            taken.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            // Binding to port 0 lets the system pick a free port. Holding that socket, with
            // ReuseAddress off, makes the listener's own bind on it fail.
            taken.Bind(new IPEndPoint(IPAddress.Any, 0));
            int port = ((IPEndPoint)taken.LocalEndPoint).Port;
            // The listener keeps its port as a string field, so reflection writes the taken port
            // there as text.
            typeof(UdpListener).GetField("_defaultPort", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(listener, port.ToString());
            FakeDevice first = new FakeDevice(), second = new FakeDevice();
            listener.RegisterUdpListener(first);
            // The first registration starts the thread, which ends on the bind error. A successful
            // Join within 5 s shows that it exited.
            Assert.True(((Thread)thread.GetValue(listener)).Join(5000));
            taken.Close();
            // With the port now released, the next registration starts a new thread that can bind.
            listener.RegisterUdpListener(second);
            Assert.True(ServiceHarness.WaitFor(() => listener.IsListening));
            listener.UnregisterUdpListener(first);
            listener.UnregisterUdpListener(second);
            // Listening stops once both registered devices have been unregistered.
            Assert.False(listener.IsListening);
        }

        [Fact]
        public void PersistedValuesRoundTripAndFilesNamingOtherTypesAreRefused()
        {
            using (ServiceHarness harness = new ServiceHarness().Start())
            {
                // Values are stored under the port name, one storage file for each port.
                AppUtilities.SetPersistedValue("IP_127.0.0.9", "IPAddress", "127.0.0.9");
                AppUtilities.SetPersistedValue("IP_127.0.0.9", "MacAddress", "001B78000009");
                Assert.Equal("127.0.0.9", AppUtilities.GetPersistedValue("IP_127.0.0.9", "IPAddress"));
                Assert.Equal("001B78000009", AppUtilities.GetPersistedValue("IP_127.0.0.9", "MacAddress"));
                // A key that was never set reads back as null.
                Assert.Null(AppUtilities.GetPersistedValue("IP_127.0.0.9", "AgingStamp"));

                string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MellaDor", harness.AppName, "Settings", "CyvoNex_IP_127_0_0_9_Storage.bin");
                Assert.True(File.Exists(file));
                using (FileStream stream = File.Create(file))
                {
                    // The file is replaced by a SOAP-serialized Hashtable whose value is a Uri,
                    // not a string.
                    new System.Runtime.Serialization.Formatters.Soap.SoapFormatter().Serialize(stream, new Hashtable { { "IPAddress", new Uri("http://127.0.0.9/") } });
                }
                // Reading refuses the Uri value: it returns null and logs "unexpected content".
                Assert.Null(AppUtilities.GetPersistedValue("IP_127.0.0.9", "IPAddress"));
                Assert.Contains("unexpected content", harness.Log);
            }
        }

        [Fact]
        public void MemoryRefreshRunsAtMostOnceInTenSeconds()
        {
            using (ServiceHarness harness = new ServiceHarness().Start())
            {
                // Setting savedDate 11 s in the past lets the first call pass the 10-second gate.
                // The second call comes right after it and falls inside the gate.
                AppUtilities.savedDate = DateTime.Now.AddSeconds(-11);
                AppUtilities.RefreshMemory();
                AppUtilities.RefreshMemory();
                string log = harness.Log;
                // Splitting on the phrase gives one more piece than the number of times it occurs,
                // so the subtraction counts the runs: one occurrence makes two pieces.
                Assert.Equal(1, log.Split(new string[] { "RefreshMemory Executed" }, StringSplitOptions.None).Length - 1);
                Assert.DoesNotContain("AppUtilities.RefreshMemory():", log);
            }
        }
    }
}
