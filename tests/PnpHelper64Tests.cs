/*
 * Treats PnpUtilHelper64 as a wrapper that turns short verbs and flags into one PnpUtil.exe
 * command line. It echoes that command line as its first output line. PnpUtil's own lines follow,
 * and the exit code, as text, is always the last line. A parse error prints a fixed message and
 * ends with 1.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ZalreRia.BritezaHardwareService.Tests
{
    public class PnpHelper64Tests
    {
        private static readonly string Inf = Path.Combine(StandIn.Root, "stubs", "driver", "partnerwindowcontroller.inf");

        /// <summary>
        /// Options come out in a fixed order, not argument order: -f -u -r gives /uninstall /reboot
        /// /force. Scan becomes /scan-devices, and an instance ID given with a trailing quote comes
        /// out wrapped in a single pair of quotes.
        /// </summary>
        [Theory]
        [InlineData(new[] { "add-driver", "-d", "x.inf", "-i", "-r", "-s" }, "/add-driver \"x.inf\" /install /reboot /subdirs")]
        [InlineData(new[] { "delete-driver", "-d", "oem1.inf", "-f", "-u", "-r" }, "/delete-driver \"oem1.inf\" /uninstall /reboot /force")]
        [InlineData(new[] { "enum-drivers" }, "/enum-drivers")]
        [InlineData(new[] { "enum-devices", "-c", "-d", "-i", "USB\\VID_0403&PID_6014\\5&293A402A&0&6\"", "-n", "Ports", "-p", "28", "-s", "-r", "-v" },
            "/enum-devices /connected /disconnected /instanceid \"USB\\VID_0403&PID_6014\\5&293A402A&0&6\" /class \"Ports\" /problem \"28\" /ids /relations /drivers")]
        [InlineData(new[] { "scan", "-i", "ID", "-a" }, "/scan-devices /instanceid \"ID\" /async")]
        public void EachVerbBuildsItsPnpUtilCommandLine(string[] args, string cmdLine)
        {
            var output = new StandIn().Start("PnpUtilHelper64", args);

            // Only the first line is compared, since that is the echoed command that comes before
            // anything PnpUtil prints.
            Assert.Equal("Running command: PnpUtil.exe " + cmdLine, output[0]);
        }

        [Fact]
        public void PnpUtilLinesComeThroughWithItsExitCodeLast()
        {
            var machine = new StandIn();

            var added = machine.Start("PnpUtilHelper64", "add-driver", "-d", Inf, "-i");
            var failed = machine.Start("PnpUtilHelper64", "add-driver", "-d", "missing.inf", "-i");

            // Skip(1) drops the echo line; the last line is the exit code, 0 for the added package
            // and 2 for the missing file.
            Assert.Equal(new[] { "Driver package added successfully.", "Published Name: oem1.inf",
                "Driver package installed on device: USB\\VID_0403&PID_6014\\5&293A402A&0&6", "0" }, added.Skip(1));
            Assert.Equal(new[] { "Failed to add driver package: missing.inf was not found.", "2" }, failed.Skip(1));
        }

        [Fact]
        public void ParseErrorEndsWithOne()
        {
            var output = new StandIn().Start("PnpUtilHelper64", "add-driver");

            // No echo line is expected, so a parse error stops before any command line is built.
            Assert.Equal(new[] { "Error parsing command options", "1" }, output);
        }
    }
}
