using System.Diagnostics;
using System.IO;

using EgHwProbeApp;

using Xunit;

// The tests share the process's settings (environment variables) and HKLM.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EgHwProbeApp.Tests
{
    // Runs EgHwProbeApp.exe under Mono as a user would, each run from a folder of its own.
    internal static class Probe
    {
        internal static readonly string BuildFolder = Path.GetDirectoryName(typeof(Program).Assembly.Location)!;
        internal static readonly string Exe = Path.Combine(BuildFolder, "EgHwProbeApp.exe");
        internal static readonly string SignedWrapper = Path.Combine(BuildFolder, "EgHwProbeWrapper.dll");
        internal static readonly string Unsigned = typeof(Probe).Assembly.Location;

        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        // A copy of the exe, with the given file beside it as EgHwProbeWrapper.dll.
        internal static string AppFolder(string? wrapper)
        {
            string folder = NewFolder();
            File.Copy(Exe, Path.Combine(folder, "EgHwProbeApp.exe"));
            if (wrapper != null)
            {
                File.Copy(wrapper, Path.Combine(folder, "EgHwProbeWrapper.dll"));
            }
            return folder;
        }

        // Returns what the run prints. prefix is a command that the run goes through, such as setpriv.
        internal static string Run(string folder, string args, string platformLevel = "30", string etwTraceFile = "", string prefix = "")
        {
            ProcessStartInfo start = new ProcessStartInfo("/usr/bin/env", string.Format("{0} mono \"{1}\" {2}", prefix, Path.Combine(folder, "EgHwProbeApp.exe"), args));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["EGHWPROBE_PLATFORM"] = "MTL";
            start.EnvironmentVariables["EGHWPROBE_PLATFORM_LEVEL"] = platformLevel;
            start.EnvironmentVariables["ETW_TRACE_FILE"] = etwTraceFile;
            using (Process process = Process.Start(start)!)
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        internal static void Shell(string folder, string command)
        {
            ProcessStartInfo start = new ProcessStartInfo("/bin/sh", string.Format("-c \"{0}\"", command));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.WorkingDirectory = folder;
            using (Process process = Process.Start(start)!)
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        // A copy of file, as EgHwProbeWrapper.dll, signed with a new certificate of its own.
        internal static string SignedWithAnotherCertificate(string file)
        {
            string folder = NewFolder();
            File.Copy(file, Path.Combine(folder, "EgHwProbeWrapper.dll"));
            Shell(folder, "makecert -r -n CN=Another -sv other.pvk other.cer && cert2spc other.cer other.spc && signcode -spc other.spc -v other.pvk EgHwProbeWrapper.dll");
            return Path.Combine(folder, "EgHwProbeWrapper.dll");
        }
    }
}
