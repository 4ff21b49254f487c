using System;
using System.Collections;
using System.IO;
using System.Text;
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
        public static Printer StartPrinter(string address, int port, string pages)
        {
            Printer printer = new Printer(address, port, Path.Combine(ServiceHarness.BaseDir, "pages", pages));
            printer.Start();
            return printer;
        }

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
                Assert.True(File.Exists("/tmp/" + harness.ChannelUri));
            }
        }

        [Fact]
        public void StopNotifiesClientsAndClosesChannel()
        {
            using (ServiceHarness harness = new ServiceHarness())
            {
                harness.StartAndRegister();
                harness.Stop();
                Assert.True(harness.WaitForCallback("ServiceExiting"));
                Assert.False(harness.Service.IsPipeActivated);
                Assert.Throws<System.Runtime.Remoting.RemotingException>(() => harness.Im.ForceEnumeration());
            }
        }
    }
}
