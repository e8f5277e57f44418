/*
 * Keeps a partner-window driver installed and bound to one USB device by running a 64-bit pnputil
 * helper and the bundled tddevcon tool. The constructor resolves paths under the application's
 * base directory and then makes sure the certificate with the stored thumbprint is in the
 * machine's Trusted Publishers store. CheckDriver compares the published INF name of the packaged
 * driver with the driver name reported for the device instance. If they differ or either is empty,
 * it forces the local INF onto the hardware ID. Every pnputil query goes through RunCmd64, which
 * returns the helper's output lines after removing its trailing exit-code line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using NLog;

#nullable enable

namespace ZalreRia.BritezaHardwareService
{
    public class PartnerWindowWatchdog
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly string PwDriverOriginalInfName = "partnerwindowcontroller.inf";
        /// <summary>
        /// Device instance path, queried with enum-devices to read the driver currently bound to
        /// that single device.
        /// </summary>
        private static readonly string FtdiInstanceId = @"USB\VID_0403&PID_6014\5&293A402A&0&6";
        /// <summary>
        /// Hardware ID passed to tddevcon updateNI, so the update targets devices matching this ID
        /// rather than the single instance above.
        /// </summary>
        private static readonly string FtdiHwId = @"USB\VID_0403&PID_6014";
        /// <summary>
        /// Compared as an exact, case-sensitive string against X509Certificate2.Thumbprint, which
        /// is upper-case hex, so this value must stay upper-case.
        /// </summary>
        private static readonly string AuthenticodeSignature = "4E59A4C4D80616561740F68C71BA08978E84DB78";
        /// <summary>
        /// Base64 certificate bytes, decoded and added to the store only when no certificate there
        /// has the thumbprint above.
        /// </summary>
        private static readonly string AuthenticodeCert = "MIIFIjCCBAqgAwIBAgIQApTKiEwu4ppOh+PDfRHP3jANBgkqhkiG9w0BAQsFADByMQswCQYDVQQGEwJVUzEVMBMGP7KLAeTPDEjyiFDaasWxFJ7pUYjvLrKLBEBXLkQ7a3dlYPdfjSAuymXnZ89zKPBhWxNMLSWRTdcTiNqmE8AfePWSILPrFEXum0RoZAFmVALbJ08yRUEYeNdwyP2fDVGMGL9YAVW1IMMtJUVvHASbIXuXMVZaLDhvRWIeOXYhQDeyLdFPDTyVB6AQLxGCY9BkJjCJKeSLGCzZBgB0d4YmaL8hqSBksTFxTXQdYkDWBJFUZnwGIQ6jNNB4GDIUPN6GW5STBuFBXE2bbUulBISjJQTLPiAUFRARCTPyIwcqKIJAQEEQDxQLQibgggxC8p2OUSCGBPUYTL7CRCYYLlHDIHYOwYJNt7O4FoV7zsGOvft5RG9qWiYffjZaneQmHj+1LSqgWC4+c74Gipn1x5SFG7SdBXInuaYsDWwlEj9a7OISBm/9tJTaYFyz+hWAxyFDagJcyJXzjlLn9Om3pdkJFzvcQOo078ZFYmlobg8Q5fP/MUzAyoIJTaqcWD/bL2ozolcfpXcBq+wf56yqCbTDjB3qo/cufelsl5n70vq2nwoQacF2Mg+TzJg2B/3E9GcqxMH3H3X2bdMZ3FaOPiVWhqbweHz78DVXYtkZj0g9r73HXC8e47mLwegd/1dfEagBsBIZeelTmyZXUaxWKBQwreIcH4L45/1/gN/SMQ2uSIimmHOFKSXOa3YHrASORhKnIdZZMS0sXHfsLtPEVtW5fmsUi2KrmOJGDJuk1oY0FsvxWOUNVM3YZITHNOiQmEiDe/gYdnM2FkOlJHfDcO+iKZ8WL1StLtEA/zZSGmDRqYXRRvKDEZPPCOVNJovjVeFTMAsKMpL1DmBXCY6QuDSkNVSkI0Bccg2ekMOeHu1oZ6BfRe3wuCupF2DulH1qt63lc4roZk8eq4H3dwDoVWUnRPtvMfYrtML5dUAiYBNdiMY5gAzsS1HltBXlREgrgVCmoeYzO85hN9CuPHCtEUNhnJZnER0jke0pBB1fdqveBRUINY3jHYXhBhF2XiwsvhfEfz8lEfPmQkQwScthRoDFTYkWOFUpkNI5uBU3Sa45f8ivOEqetVAdjuVdO40pN9OJOdEPZjSebTjNRWYgtPYCRTiLCSXGZnTGRZmkgzBbAomtHgIHGCxiNAGJgXV2bJibJ25sv0YrVVzsmVWndoClR29zJU4IMRcAPVDOBkRVwmEwkCVjLk5zW7MvZOZ1wd6jcBosY1HlrQ0tv84cUUpjsBGskhDAIGKjHTIhgOBhPXoCC62mQRAmV37itfcGFC8ilkZiAYZORY4HCTB/QVZxZFQZHzsmuwqC7c4KZPkRHVCCZMLRhC5dvdomXkm+knFS8rt0/HSm1Rc4rRs+vwaHuDKgGayMl6A4X8DJfmfOU8XAYiGw7KffXo7IYLiKCWFpUEAbvkw247tjtkljR/qqC/2U1UEcAdw18bWY5RyMH8SzA70xVgzBLTrST4T8fbZYeti74tW3ZxtIRyfTAiWQo73WFesPxt9Nwo+xS0/Ra+pMzcvw73iV/slir/tUvoLI0KGGCQdCG8zl/l6Ag8tB7eDAQPX1RScYQxVO+W31dpMt6M3rW2DCqWiDDAgleZ85kBp8UGlAE+A3TH+JmGJX+ox0veyhKPL2J20u2gn47LdlAZFaIpXGbpCfFvbeDq+2Of28KQ==";
        private readonly string WinDriverStorePath;
        /// <summary>
        /// Packaged copy of the INF shipped beside the service; both AddDriver and InstallDriver
        /// read from here, never from the DriverStore copy.
        /// </summary>
        private readonly string PwDriverLocalInfPath;
        private readonly string ThisDirectory;
        private readonly string tddevcon;

        /// <summary>
        /// The certificate check runs here, so it finishes before any instance can call
        /// CheckDriver. Writing to the LocalMachine store needs administrative rights; a failure is
        /// only logged.
        /// </summary>
        public PartnerWindowWatchdog()
        {
            // Configure paths
            ThisDirectory = AppDomain.CurrentDomain.BaseDirectory;
            tddevcon = Path.Combine(ThisDirectory, "tddevcon.exe");
            WinDriverStorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "DriverStore", "FileRepository");
            PwDriverLocalInfPath = Path.Combine(ThisDirectory, "driver", PwDriverOriginalInfName);
            // Check for trusted certificate in Trusted Publishers
            CheckTrustedCertificate();
        }

        /// <summary>
        /// Stages the driver only when no package with the original INF name is published and no
        /// matching DriverStore folder exists. It re-reads both names after that step. A repair
        /// through InstallDriver follows whenever they still differ or either is empty.
        /// </summary>
        public void CheckDriver()
        {
            var driverName = GetPwDriverInstantiatedName(PwDriverOriginalInfName);
            var currentName = GetCurrentDriverInstantiatedName();
            var infPath = GetPwDriverStoreInfPath(PwDriverOriginalInfName);

            // When a DriverStore copy exists but is not published, nothing is added here; the
            // re-query and the comparison below decide whether a reinstall is needed.
            if (string.IsNullOrEmpty(driverName)) // no partner window driver is instantiated -- is one installed to the DriverStore?
            {
                Logger.Warn("No partner window driver is instantiated");
                if (string.IsNullOrEmpty(infPath)) // no partner window driver is installed to the DriverStore
                {
                    Logger.Warn("No partner window driver is installed to the DriverStore");
                    AddDriver(PwDriverLocalInfPath);
                }
                else
                {
                    Logger.Debug("Existing DriverStore path is " + infPath);
                }
                driverName = GetPwDriverInstantiatedName(PwDriverOriginalInfName);
                currentName = GetCurrentDriverInstantiatedName();
            }

            // Both names are published names such as "oemN.inf", so equality means the device is
            // bound to the package staged from this INF.
            if (!string.IsNullOrEmpty(currentName) && !string.IsNullOrEmpty(driverName) && currentName == driverName)
            {
                Logger.Debug("Partner Window driver check completed successfully");
            }
            else // a partner window driver is installed, but is incorrect or missing
            {
                Logger.Info("Missing or incorrect driver detected -- reinstalling Partner Window driver...");
                InstallDriver(PwDriverLocalInfPath);
            }
        }

        /// <summary>
        /// Scans the whole store without breaking early, so duplicates are harmless. When the
        /// thumbprint is missing, the store is reopened read-write because the read-only handle
        /// cannot add.
        /// </summary>
        private static void CheckTrustedCertificate()
        {
            var cert_found = false;
            var publisher_store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);

            try
            {
                publisher_store.Open(OpenFlags.ReadOnly);

                foreach (var cert in publisher_store.Certificates)
                {
                    if (cert.Thumbprint == AuthenticodeSignature)
                    {
                        cert_found = true;
                    }
                }

                if (cert_found)
                {
                    Logger.Info("Authenticode certificate is installed to Trusted Publishers store");
                }
                else
                {
                    Logger.Debug("Installing Authenticode certificate to Trusted Publishers store");
                    publisher_store.Close();

                    publisher_store.Open(OpenFlags.ReadWrite);

                    // Any decode or store error here ends up in the catch below, which only logs
                    // it, so construction still succeeds without the certificate.
                    var cert = new X509Certificate2(Convert.FromBase64String(AuthenticodeCert));
                    publisher_store.Add(cert);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            // The close runs in its own try so it happens even after an error above; a failure
            // while closing is swallowed.
            try
            {
                publisher_store.Close();
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Success is judged only by the helper's output text; a zero result from RunCmd64 with no
        /// matching line is still logged as a failure.
        /// </summary>
        private void AddDriver(string infPath)
        {
            var cmd = $"add-driver -d \"{infPath}\" -i";
            if (RunCmd64(cmd, out var output))
            {
                foreach (var line in output)
                {
                    if (line.Contains("Driver package added successfully"))
                    {
                        Logger.Info("Partner Window driver added successfully");
                        return;
                    }
                }
            }
            Logger.Error("Partner Window driver addition failed");
        }

        /// <summary>
        /// Needs both the packaged INF and tddevcon.exe in the service folder; the exit code and
        /// combined output are logged but not checked.
        /// </summary>
        private void InstallDriver(string infPath)
        {
            if (File.Exists(infPath))
            {
                if (File.Exists(tddevcon))
                {
                    var pr = new ProcessRunner(tddevcon);
                    var cmd = $"updateNI \"{infPath}\" \"{FtdiHwId}\"";
                    Logger.Debug("Running command: " + tddevcon + " " + cmd);
                    pr.RunCommand(cmd);
                    Logger.Info(pr.Combined);
                    Logger.Debug(pr.ExitCode);
                }
                else
                {
                    Logger.Error("tddevcon utility not found");
                }
            }
            else
            {
                Logger.Error("Installed Partner Window driver INF not found: " + infPath);
            }
        }

        private string GetCurrentDriverInstantiatedName()
        {
            return GetCurrentDriverInstantiatedName(0);
        }

        /// <summary>
        /// Each "No devices" line triggers a rescan, a 3-second wait and a retry, so there are at
        /// most three queries. For example, if depths 0 and 1 both see it, depth 2 rescans once
        /// more and then keeps reading its own output, returning an empty string unless a "Driver
        /// Name" line follows.
        /// </summary>
        private string GetCurrentDriverInstantiatedName(int depth)
        {
            string driverName = string.Empty;
            if (RunCmd64("enum-devices -i \"" + FtdiInstanceId + "\"", out var output))
            {
                Logger.Trace(string.Join(Environment.NewLine, output));
                foreach (var line in output)
                {
                    if (line.Contains("No devices were found on the system."))
                    {
                        // NOTE: revealed that this can happen sometimes if the driver is out of sync -- trigger a rescan
                        Logger.Warn("The device may be uninstantiated");
                        RunCmd64("scan", out var _);
                        Thread.Sleep(3000);
                        if (depth < 2)
                            return GetCurrentDriverInstantiatedName(depth + 1);
                    }
                    // A line like "Driver Name: abc.inf" becomes "abc.inf"; if several appear, the
                    // last one wins.
                    if (line.StartsWith("Driver Name"))
                    {
                        driverName = line.Replace("Driver Name:", "").Trim();
                    }
                }
            }
            return driverName;
        }

        /// <summary>
        /// Relies on the published name sitting on the line just before the one ending with the
        /// original INF name. For example, "Published Name: oem7.inf" followed by "Original Name:
        /// partnerwindowcontroller.inf" yields "oem7.inf". A match on the first line or a line
        /// without a colon throws, and the catch returns the name found so far.
        /// </summary>
        private string GetPwDriverInstantiatedName(string OriginalName)
        {
            var name = string.Empty;

            try
            {
                if (RunCmd64("enum-drivers", out var output))
                {
                    for (var i = 0; i < output.Count; i++)
                    {
                        if (output[i].EndsWith(OriginalName))
                        {
                            name = output[i - 1].Split(':')[1].Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            Logger.Trace("Driver inf name: " + name);
            return name;
        }

        /// <summary>
        /// DriverStore folders are named with the INF name plus a suffix, hence the wildcard. The
        /// last folder that actually contains the INF wins. Returns empty when there is no match or
        /// the listing fails.
        /// </summary>
        private string GetPwDriverStoreInfPath(string pwDriverOriginalName)
        {
            var path = string.Empty;

            try
            {
                var dirs = Directory.GetDirectories(WinDriverStorePath, pwDriverOriginalName + "*");

                if (dirs.Length > 0)
                {
                    foreach (var dir in dirs)
                    {
                        if (File.Exists(Path.Combine(dir, pwDriverOriginalName)))
                        {
                            path = Path.Combine(dir, pwDriverOriginalName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return path;
        }

        /// <summary>
        /// Runs the helper through cmd.exe and redirects stdout and stderr into a temp file. A
        /// missing helper is only logged, because the run still proceeds. Returns true whenever the
        /// output could be read and parsed, even for a non-zero exit code. Callers must therefore
        /// inspect the lines themselves.
        /// </summary>
        private bool RunCmd64(string cmd, out List<string> output)
        {
            Logger.Trace("Running pnputil command: " + cmd);

            var tmpFile = Path.GetTempFileName();
            var success = false;

            output = new List<string>();
            Logger.Trace("Tmp file path: " + tmpFile);
            try
            {
                var utilPath = @"PnpUtilHelper64\PnpUtilHelper64.exe";
                if (!string.IsNullOrEmpty(ThisDirectory))
                {
                    utilPath = Path.Combine(ThisDirectory, utilPath);
                }
                if (!File.Exists(utilPath))
                {
                    Logger.Error("Path does not exist:" + utilPath);
                }

                using var process = new System.Diagnostics.Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                // Sysnative makes a 32-bit process launch the 64-bit cmd.exe instead of being
                // redirected to SysWOW64, so the 64-bit helper's pnputil calls reach the real
                // driver store.
                process.StartInfo.FileName = "c:\\windows\\sysnative\\cmd.exe";
                process.StartInfo.Arguments = $"/c \"\"{utilPath}\" {cmd}\" > {tmpFile} 2>&1";
                process.Start();
                process.WaitForExit();

                var lines = new List<string>(File.ReadAllLines(tmpFile));
                try
                {
                    File.Delete(tmpFile);
                }
                catch
                {
                    Logger.Warn("Unable to clean up temp file: " + tmpFile);
                }

                // The last captured line must be the numeric exit code. If it is empty,
                // non-numeric or the file has no lines, the exception lands in the catch, success
                // stays false and output stays an empty list.
                int exitCode = Convert.ToInt32(lines[lines.Count - 1].Trim());
                lines.RemoveAt(lines.Count - 1);

                Logger.Trace(string.Join(Environment.NewLine, lines));
                if (exitCode == 0)
                {
                    Logger.Trace("PnpUtilHelper64 command '{0}' completed successfully", cmd);
                }
                else if (exitCode == 3010)
                {
                    Logger.Warn("PnpUtil command returned 3010 (reboot requested)", cmd);
                }
                else
                {
                    Logger.Debug($"PnpUtilHelper64 Command '{cmd}' returned non-zero exit code: {exitCode}");
                }
                process.Close();
                output = lines;
                success = true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return success;
        }
    }
}
