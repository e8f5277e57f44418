/*
 * Wraps PnpUtil.exe as a command-line tool. Nested option classes marked with Verb attributes are
 * found by reflection and handed to the CommandLine parser, which turns the arguments into an
 * instance of whichever verb matched. Run maps that instance's properties onto the matching
 * PnpUtil switches, quoting free-text values after stripping their double quotes. It then starts
 * PnpUtil.exe through ProcessRunner, echoes its output lines and exit code, and disposes the
 * runner. Parse failures go to ErrExit instead, which prints a message and "1" without starting
 * any process.
 */
using CommandLine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static System.Console;

namespace ZalreRia.BritezaHardwareService
{
    class PnpHelper64
    {
        static void Main(string[] args)
        {
            // The parser needs the candidate verb types up front, and LoadVerbs supplies them, so
            // a new verb class is picked up without changing this call.
            var types = LoadVerbs();
            // Only one of the two callbacks runs: Run receives the parsed options object, and
            // ErrExit receives the parse errors.
            Parser.Default.ParseArguments(args, types)
                .WithParsed(Run)
                .WithNotParsed(ErrExit)
                ;
        }

        /// <summary>
        /// equivalent to PnpUtil command: /add-driver
        /// </summary>
        [Verb("add-driver", HelpText = "equivalent to PnpUtil command: /add-driver")]
        private class AddDriverOptions
        {
            /// <summary>
            /// Required, so the parser rejects add-driver without -d, and Run never sees a missing
            /// Driver here.
            /// </summary>
            [Option('d', "driver", Required = true, HelpText = "path to target <filename.inf | *.inf>")]
            public string Driver { get; set; }

            [Option('i', "install", HelpText = "equivalent to /install")]
            public bool Install { get; set; }

            [Option('r', "reboot", HelpText = "equivalent to /reboot")]
            public bool Reboot { get; set; }

            [Option('s', "subdirs", HelpText = "equivalent to /subdirs")]
            public bool Subdirs { get; set; }
        }

        /// <summary>
        /// equivalent to PnpUtil command: /delete-driver
        /// </summary>
        [Verb("delete-driver", HelpText = "equivalent to PnpUtil command: /delete-driver")]
        private class DeleteDriverOptions
        {
            [Option('d', "driver", Required = true, HelpText = "path to target <filename.inf | *.inf>")]
            public string Driver { get; set; }

            [Option('f', "force", HelpText = "equivalent to /force")]
            public bool Force { get; set; }

            [Option('u', "uninstall", HelpText = "equivalent to /uninstall")]
            public bool Uninstall { get; set; }

            [Option('r', "reboot", HelpText = "equivalent to /reboot")]
            public bool Reboot { get; set; }
        }


        /// <summary> Verb: PnpUtil /enum-drivers, enumerates the driver packages in the driver store.
        /// 
        /// The driver type, original INF name, provider, class, date, version, signer attributes are 
        /// displayed for each driver package enumerated., equivalent to PnpUtil command: /enum-drivers
        /// </summary>
        [Verb("enum-drivers", HelpText = "equivalent to PnpUtil command: /enum-drivers")]
        private class EnumDriversOptions
        {
        }

        /// <summary>
        /// equivalent to PnpUtil command: /enum-devices
        /// </summary>
        [Verb("enum-devices", HelpText = "equivalent to PnpUtil command: /enum-devices")]
        private class EnumDevicesOptions
        {
            /// <summary>
            /// In this verb -d means --disconnected, while in add-driver and delete-driver -d is
            /// the driver path; short letters only need to be unique within one verb.
            /// </summary>
            [Option('c', "connected", HelpText = "equivalent to /connected")]
            public bool Connected { get; set; }

            [Option('d', "disconnected", HelpText = "equivalent to /disconnected")]
            public bool Disconnected { get; set; }

            [Option('i', "instanceid", HelpText = "equivalent to /instanceid <id>")]
            public string InstanceId { get; set; }

            [Option('n', "class", HelpText = "equivalent to /class <name|GUID>")]
            public string Class { get; set; }

            [Option('p', "problem", HelpText = "equivalent to /problem <code>")]
            public string Problem { get; set; }

            [Option('s', "ids", HelpText = "equivalent to /ids")]
            public bool Ids { get; set; }

            [Option('r', "relations", HelpText = "equivalent to /relations")]
            public bool Relations { get; set; }

            [Option('v', "drivers", HelpText = "equivalent to /drivers")]
            public bool Drivers { get; set; }

        }

        /// <summary>
        /// equivalent to PnpUtil command: /scan-devices
        /// </summary>
        [Verb("scan", HelpText = "equivalent to PnpUtil command: /scan-devices")]
        private class ScanOptions
        {
            /// <summary>
            /// Optional; when it is missing or empty, Run emits /scan-devices without an
            /// /instanceid switch.
            /// </summary>
            [Option('i', "instanceid", HelpText = "Device instance id")]
            public string InstanceId { get; set; }

            [Option('a', "async", HelpText = "equivalent to /async")]
            public bool Async { get; set; }
        }

        static void Run(object obj)
        {
            string cmdLine = string.Empty;
            // Created before the verb is inspected, so an options object matching none of the
            // branches still runs PnpUtil.exe, with an empty argument string.
            var processRunner = new ProcessRunner("PnpUtil.exe");

            if (obj is AddDriverOptions addDriver)
            {
                // Example: Driver C:\drv\"x.inf with Install set becomes /add-driver
                // "C:\drv\x.inf" /install.
                cmdLine = $"/add-driver \"{Sanitize(addDriver.Driver)}\"";
                if (addDriver.Install) cmdLine += " /install";
                if (addDriver.Reboot) cmdLine += " /reboot";
                if (addDriver.Subdirs) cmdLine += " /subdirs";
            }
            else if (obj is DeleteDriverOptions deleteDriver)
            {
                cmdLine = $"/delete-driver \"{Sanitize(deleteDriver.Driver)}\"";
                // Switches are appended in a fixed order (uninstall, reboot, force), whatever
                // order the user typed them in.
                if (deleteDriver.Uninstall) cmdLine += " /uninstall";
                if (deleteDriver.Reboot) cmdLine += " /reboot";
                if (deleteDriver.Force) cmdLine += " /force";

            }
            else if (obj is EnumDriversOptions)
            {
                cmdLine = "/enum-drivers";
            }
            else if (obj is EnumDevicesOptions enumDevices)
            {
                cmdLine = "/enum-devices";
                if (enumDevices.Connected) cmdLine += " /connected";
                if (enumDevices.Disconnected) cmdLine += " /disconnected";
                // A value given as an empty string is treated like an absent option, so no
                // /instanceid switch is added.
                if (!string.IsNullOrEmpty(enumDevices.InstanceId)) cmdLine += $" /instanceid \"{Sanitize(enumDevices.InstanceId)}\"";
                if (!string.IsNullOrEmpty(enumDevices.Class)) cmdLine += $" /class \"{Sanitize(enumDevices.Class)}\"";
                if (!string.IsNullOrEmpty(enumDevices.Problem)) cmdLine += $" /problem \"{Sanitize(enumDevices.Problem)}\"";
                if (enumDevices.Ids) cmdLine += " /ids";
                if (enumDevices.Relations) cmdLine += " /relations";
                if (enumDevices.Drivers) cmdLine += " /drivers";
            }
            else if (obj is ScanOptions scan)
            {
                // The user-facing verb is "scan", but PnpUtil receives its full /scan-devices
                // command.
                cmdLine = "/scan-devices";
                if (!string.IsNullOrEmpty(scan.InstanceId)) cmdLine += $" /instanceid \"{Sanitize(scan.InstanceId)}\"";
                if (scan.Async) cmdLine += " /async";
            }

            // Echoes the exact argument string before it runs, so the user sees what the quoting
            // and stripping produced.
            WriteLine($"Running command: PnpUtil.exe {cmdLine}");
            processRunner.RunCommand(cmdLine);
            // CombinedLns and ExitCode are read only after RunCommand has returned.
            foreach (var ln in processRunner.CombinedLns)
            {
                WriteLine(ln);
            }
            WriteLine(processRunner.ExitCode);
            processRunner.Dispose();
        }

        static string Sanitize(string value)
        {
            // Removing quotes keeps a value from closing the surrounding quotes early; for
            // example, a"b becomes ab. A null input passes through as null.
            return value?.Replace("\"", string.Empty);
        }

        static void ErrExit(IEnumerable<Error> errors)
        {
            WriteLine("Error parsing command options");
            // Prints the failure code as text, in the same way Run prints PnpUtil's exit code; no
            // process is started on this path.
            WriteLine("1");
        }

        static Type[] LoadVerbs()
        {
            // GetTypes also returns nested private types, so the option classes above are found.
            // Any other type in this assembly carrying VerbAttribute would become a verb too.
            return Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => t.GetCustomAttribute<VerbAttribute>() != null)
                .ToArray();
        }
    }
}
