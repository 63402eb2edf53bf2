/*
 * Runs EgHwProbeApp.exe through Probe, with the platform level and trace file set by environment
 * variables, and checks what it prints, logs and sends to ETW, how it refuses a bad wrapper, and
 * the non-elevated hint. The last two tests call Program in-process instead, so they set the
 * process's environment and HKLM themselves and restore them in finally blocks.
 */
using System;
using System.IO;

using Microsoft.Win32;

using Xunit;

namespace EgHwProbeApp.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ProbeRunPrintsJsonAndWhetherTheMsiWillInstall()
        {
            string folder = Probe.AppFolder(Probe.SignedWrapper);

            // Platform level 30 against requested level 30: the probe's platformLevel >=
            // supportLevel gives 1, so the msi will install.
            string met = Probe.Run(folder, "30", platformLevel: "30");
            Assert.StartsWith("EgHwProbeApp.exe 1.0.0.0", met);
            Assert.Contains("[Probe Results as JSON]", met);
            Assert.Contains("\"platform\":\"MTL\"", met);
            Assert.Contains("retval=1 : [Legacy EG .msi will Install] at SupportLevel=30", met);

            // No numeric argument: Official (30), which a platform at 20 has not reached.
            Assert.Contains("retval=0 : [Legacy EG .msi won't Install] at SupportLevel=30", Probe.Run(folder, "", platformLevel: "20"));
        }

        [Fact]
        public void LastNumericArgumentIsTheSupportLevelAndOthersLeaveIt()
        {
            // Of 30 and 20 the last numeric argument, 20, is used; at platform level 20 the check
            // 20 >= 20 gives retval=1, while foo and the flag change nothing.
            string output = Probe.Run(Probe.AppFolder(Probe.SignedWrapper), "30 20 foo -AllowLegacyGpuDeviceIDs", platformLevel: "20");
            Assert.Contains("retval=1 : [Legacy EG .msi will Install] at SupportLevel=20", output);
        }

        [Fact]
        public void LogFileGetsProgramAndProbeLinesInNewFoldersAndEtwGetsTheMessages()
        {
            string folder = Probe.AppFolder(Probe.SignedWrapper);
            // The new and logs folders don't exist yet, so the run has to create them before it
            // can write the log.
            string log = Path.Combine(folder, "new", "logs", "probe.log");
            string trace = Path.Combine(folder, "etw.txt");

            Probe.Run(folder, "-LOGFILE " + log, etwTraceFile: trace);

            string[] lines = File.ReadAllLines(log);
            // Each log line starts with a yyyy-MM-dd HH:mm:ss timestamp; the probe tags its lines
            // EgHwProbe and the program EgHwProbeApp.
            Assert.All(lines, line => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d : EgHwProbe(App)? : \S", line));
            Assert.Contains(lines, line => line.EndsWith(" : EgHwProbeApp : [Probe Results as JSON]"));
            Assert.Contains(lines, line => line.Contains(" : EgHwProbe : platform=MTL"));
            Assert.Contains(lines, line => line.EndsWith(" : EgHwProbeApp : retval=1 : [Legacy EG .msi will Install] at SupportLevel=30"));
            // EventProvider writes the event level, then " : ", then the message, so the leading 0
            // is the level the program gave this result line.
            Assert.Contains("0 : retval=1 : [Legacy EG .msi will Install] at SupportLevel=30", File.ReadAllLines(trace));
        }

        [Fact]
        public void FileLoggingFailureIsReportedToEtwWithTheMessage()
        {
            string folder = Probe.AppFolder(Probe.SignedWrapper);
            string trace = Path.Combine(folder, "etw.txt");

            // Opening /dev/full succeeds but every write fails for lack of space, so logging to
            // the file throws.
            Probe.Run(folder, "-logfile /dev/full", etwTraceFile: trace);

            // The failure is reported at level 2, with the exception text followed, in brackets,
            // by the message that could not be written.
            Assert.Contains(File.ReadAllLines(trace), line => line.StartsWith("2 : EgHwProbeApp::LogToFileAndETW() : unexpected exception while logging message : ")
                && line.EndsWith(" : [retval=0 : [Legacy EG .msi won't Install] at SupportLevel=30]"));
        }

        [Fact]
        public void WrapperIsRefusedWhenMissingUnsignedOrALink()
        {
            // Without a wrapper beside the exe the load fails, the JSON printed is a bare {} on
            // its own line, and the result is 0.
            string missing = Probe.Run(Probe.AppFolder(null), "");
            Assert.Contains("Unable to load EgHwProbeWrapper.dll. Does the system have Visual Studio Redistributable", missing);
            Assert.Contains(Environment.NewLine + "{}" + Environment.NewLine, missing);
            Assert.Contains("retval=0 : [Legacy EG .msi won't Install] at SupportLevel=30", missing);

            // The test assembly itself is unsigned, so it fails the same-certificate check against
            // the exe.
            string unsigned = Probe.Run(Probe.AppFolder(Probe.Unsigned), "");
            Assert.Contains("EgHwProbeWrapper.dll not signed with same certificate", unsigned);
            Assert.Contains("retval=0 :", unsigned);

            string linked = Probe.AppFolder(null);
            File.Copy(Probe.SignedWrapper, Path.Combine(linked, "signed.dll"));
            // The link points at a correctly signed copy, so the refusal here comes from the link
            // check alone.
            Probe.Shell(linked, "ln -s signed.dll EgHwProbeWrapper.dll");
            string link = Probe.Run(linked, "");
            Assert.Contains("Security: Path verification failed or symbolic link detected for EgHwProbeWrapper.dll", link);
            Assert.Contains("retval=0 :", link);
        }

        [Fact]
        public void NonElevatedProbePrintsTheSCManagerHint()
        {
            string folder = Probe.AppFolder(Probe.SignedWrapper);
            // As root the run drops to another uid and gid through setpriv so it is not elevated;
            // as any other user no prefix is needed.
            string asUser = Environment.UserName == "root" ? "setpriv --reuid=65534 --regid=65534 --clear-groups" : "";

            string output = Probe.Run(folder, "", prefix: asUser);

            Assert.Contains("Open SCManager. Did the installer launch with elevated/administrator privileges?", output);
            // -1 is what the probe returns when the process isn't in the Administrator role.
            Assert.Contains("retval=-1 :", output);
        }

        [Fact]
        public void DchProbeWritesEGSoCThrottlingOnlyWhenTheComponentIsPresent()
        {
            try
            {
                DeleteEGSoCThrottling();
                // This list has no Extension component, and no EGSoCThrottling value results.
                Environment.SetEnvironmentVariable("WIN32_PNPENTITY_NAMES", "PCI Bridge;Intel(R) Game Assist Component");
                Program.DoesSystemMeetEnduranceGamingHwRequirements(Program.Official, "", true);
                Assert.Null(Registry.LocalMachine.OpenSubKey("SOFTWARE\\Intel\\EG")?.GetValue("EGSoCThrottling"));

                Environment.SetEnvironmentVariable("WIN32_PNPENTITY_NAMES", "PCI Bridge;Intel(R) Game Assist Extension Component #2");
                Program.DoesSystemMeetEnduranceGamingHwRequirements(Program.Official, "", true);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Intel\\EG")!)
                {
                    // The value written is the DWORD 2.
                    Assert.Equal(2, key.GetValue("EGSoCThrottling"));
                    Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("EGSoCThrottling"));
                }
            }
            finally
            {
                DeleteEGSoCThrottling();
                Environment.SetEnvironmentVariable("WIN32_PNPENTITY_NAMES", null);
            }
        }

        /// <summary>
        /// Opens writable; a missing key gives null and is skipped, and DeleteValue with false
        /// doesn't throw when the value is absent.
        /// </summary>
        private static void DeleteEGSoCThrottling()
        {
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Intel\\EG", true))
            {
                key?.DeleteValue("EGSoCThrottling", false);
            }
        }

        [Fact]
        public void PublicCallsReturnTheProbeAndLogNonEmptyMessagesToEtw()
        {
            string trace = Path.Combine(Probe.NewFolder(), "etw.txt");
            // Program runs in this process here, so the probe reads these variables from the
            // test's own environment.
            Environment.SetEnvironmentVariable("EGHWPROBE_PLATFORM_LEVEL", "20");
            Environment.SetEnvironmentVariable("ETW_TRACE_FILE", trace);
            try
            {
                // A null driver path and regKeyCheck false are accepted; at platform level 20 the
                // result is 1, and the JSON shows the level passed to the probe was 20.
                Assert.Equal(1, Program.DoesSystemMeetEnduranceGamingHwRequirements(Program.ReleaseCandidate, null!, false));
                Assert.Contains("\"supportLevel\":20", Program.GetLastResultsAsJSON());

                // Deleting the trace leaves only the messages below to be counted.
                File.Delete(trace);
                Program.LogToFileAndETW("", 4);
                Program.LogToFileAndETW(null!, 4);
                Program.LogToFileAndETW("kept", 3);
                // The empty and null messages write nothing, so only "kept" reaches ETW, at its
                // level 3.
                Assert.Equal(new[] { "3 : kept" }, File.ReadAllLines(trace));
            }
            finally
            {
                // Both variables are cleared so later tests see them unset.
                Environment.SetEnvironmentVariable("ETW_TRACE_FILE", null);
                Environment.SetEnvironmentVariable("EGHWPROBE_PLATFORM_LEVEL", null);
            }
        }
    }
}
