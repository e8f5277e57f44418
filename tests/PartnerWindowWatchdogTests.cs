/*
 * Runs the built BritezaHardwareService through StandIn against a new machine folder for each
 * test, then checks its log lines and the devices file it leaves behind. Each test sets its
 * starting state before the service runs. That state is the folder left as it is, a driver package
 * added first with PnpUtilHelper64, or an emptied devices file. The tests then match exact log
 * text.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ZalreRia.BritezaHardwareService.Tests
{
    public class PartnerWindowWatchdogTests
    {
        /// <summary>
        /// An instance ID followed by a hardware ID. After a successful run, the devices file is
        /// expected to hold this pair plus the published name oem1.inf on a single line.
        /// </summary>
        private const string Controller = "USB\\VID_0403&PID_6014\\5&293A402A&0&6 USB\\VID_0403&PID_6014";

        [Fact]
        public void NewMachineGetsTheDriverAddedThenPassesTheCheck()
        {
            var machine = new StandIn();

            var first = machine.Start("BritezaHardwareService");
            // Both starts use the same machine folder, so the second sees the driver the first one
            // added and only logs a completed check.
            var second = machine.Start("BritezaHardwareService");

            Assert.Contains("INFO Partner Window driver added successfully", first);
            Assert.Equal(Controller + " oem1.inf\n", machine.Devices);
            Assert.Contains("DEBUG Partner Window driver check completed successfully", second);
            Assert.DoesNotContain("INFO Partner Window driver added successfully", second);
        }

        [Fact]
        public void ControllerOnAnotherDriverIsReinstalledThroughTddevcon()
        {
            var machine = new StandIn();
            // The package is added without -i, so it is not installed on the controller; the
            // service's later start is expected to find the wrong driver and reinstall it.
            machine.Start("PnpUtilHelper64", "add-driver", "-d", Path.Combine(StandIn.Root, "stubs", "driver", "partnerwindowcontroller.inf"));

            var output = machine.Start("BritezaHardwareService");

            Assert.Contains("INFO Missing or incorrect driver detected -- reinstalling Partner Window driver...", output);
            Assert.Contains("INFO Updated the driver of USB\\VID_0403&PID_6014\\5&293A402A&0&6 to oem1.inf.", output);
            Assert.Equal(Controller + " oem1.inf\n", machine.Devices);
        }

        [Fact]
        public void NoControllerRescansThenReinstallUpdatesNothing()
        {
            var machine = new StandIn();
            // Emptying the devices file leaves no controller to find, so the service is expected
            // to warn, update nothing and log DEBUG 1.
            File.WriteAllText(Path.Combine(machine.Machine, "devices"), "");

            var output = machine.Start("BritezaHardwareService");

            Assert.Equal(6, output.Count(line => line == "WARN The device may be uninstantiated"));
            Assert.Contains("INFO No device was updated: no device has the hardware ID USB\\VID_0403&PID_6014.", output);
            Assert.Contains("DEBUG 1", output);
        }
    }
}
