/*
 * Console tool that decides whether this machine meets the hardware requirements for the legacy
 * installer by calling a probe routine in a wrapper assembly that it loads at run time. Main turns
 * the command line into a support level, an optional log file and a registry-check flag. When the
 * flag is set, it runs a WMI query that writes a registry value if a device component is found. It
 * then runs the probe and prints the JSON results and a summary. The wrapper must sit beside this
 * assembly, must not be a reparse point, and must carry the same signing certificate; it is loaded
 * once, its type is cached, and both probe calls reach it by reflection. Every message goes
 * through one logger that appends to the optional file and writes to an ETW provider, swallowing
 * its own failures.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Management;
using System.Security;

using GameAssistService;

using Microsoft.Win32;

namespace EgHwProbeApp
{
    /// <summary>
    /// Holds only static members; LogFileName and ETW are shared by every method, and the cached
    /// wrapper assembly and type are shared by both reflection calls.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Levels rise in steps of ten. Main starts from Official and passes whatever integer the
        /// command line gives straight to the wrapper, so values other than these four also reach
        /// the probe.
        /// </summary>
        public const int Unrestricted = 0;  // Enable unsupported GPU models and platforms 
        public const int EarlyAccess = 10;  // Support on this platform is still developing
        public const int ReleaseCandidate = 20;  // Eligible SKUs have full compatibility
        public const int Official = 30;  // Supported platform/GPU in released Game Assist build

        // Debug method for logging to a text file or Event Tracing for Windows (ETW).
        public static void LogToFileAndETW(string msg, byte level)
        {
            // The outer try swallows everything, so logging never throws back into a caller,
            // including the catch blocks that call it.
            try
            {
                // Null or empty messages are dropped before either sink is touched.
                if ((msg != null) && (msg != ""))
                {
                    // Log to file
                    try
                    {
                        // An empty LogFileName, the default until Main sees -logfile, turns file
                        // logging off while ETW output continues.
                        if ((LogFileName != null) && (LogFileName != ""))
                        {
                            StreamWriter? writer = null;
                            // Each call opens the file, writes one line and closes it again, so no
                            // handle is held between messages.
                            if (File.Exists(LogFileName))
                            {
                                writer = File.AppendText(LogFileName);
                            }
                            else
                            {
                                try
                                {
                                    // For a missing file the parent folder chain is created first
                                    // (Create does nothing if the folder already exists), and
                                    // AppendText then creates the file.
                                    FileInfo fi = new FileInfo(LogFileName);
                                    if (fi.Directory != null)
                                    {
                                        fi.Directory.Create();
                                        writer = File.AppendText(LogFileName);
                                    }
                                    else writer = null;
                                }
                                catch
                                {
                                    // A path that cannot be prepared only skips the file write for
                                    // this message; the next call tries again.
                                    writer = null;
                                }
                            }
                            if (writer != null)
                            {
                                using (writer)
                                {
                                    // Each line is a local timestamp in yyyy-MM-dd HH:mm:ss form,
                                    // the fixed program tag and the message, separated by ' : '.
                                    writer.WriteLine(string.Format("{0} : EgHwProbeApp : {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), msg));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while writing the file is reported to ETW at level 2, the ETW
                        // error level, with the original message in brackets; event keywords are 0
                        // throughout.
                        if (ETW != null)
                        {
                            ETW.WriteMessageEvent(string.Format("EgHwProbeApp::LogToFileAndETW() : unexpected exception while logging message : {0} : [{1}]", ex.Message, msg), 2, 0);
                        }
                    }

                    // Log to Event Tracing for Windows (ETW)
                    try
                    {
                        if (ETW != null)
                        {
                            // The caller's level is passed through unchanged; callers here use 0
                            // for results and progress, 2 for errors and 4 for diagnostic detail.
                            ETW.WriteMessageEvent(msg, level, 0);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        // Load and bind to EgHwProbe wrapper routines from EgHwProbeWrapper.dll.
        // The native EgHwProbe.dll can't be directly loaded because it's not a .NET assembly
        // so a .NET wrapper for the native library is required.
        private static Assembly? LoadEgHwProbeWrapper()
        {
            try
            {
                // The wrapper must sit in the same folder as this assembly; no other search path
                // is tried.
                string wrapperPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "EgHwProbeWrapper.dll");

                // Existence is checked first because IsSymbolicLink treats an unreadable path as a
                // link, which would otherwise turn a missing file into a misleading
                // SecurityException.
                if (!File.Exists(wrapperPath))
                {
                    throw new FileNotFoundException($"EgHwProbeWrapper.dll not found. Expected path: '{wrapperPath}'.", wrapperPath);
                }

                // Verify no symbolic link attack and signed with the same certificate as EgHwProbeApp.exe
                if (GameAssistService.DigitalSignatureValidator.IsSymbolicLink(wrapperPath))
                {
                    throw new SecurityException("Security: Path verification failed or symbolic link detected for EgHwProbeWrapper.dll");
                }

                // Only the certificate thumbprints of the two Authenticode signatures are
                // compared, so an unsigned wrapper or an unsigned executable fails here.
                if (!GameAssistService.DigitalSignatureValidator.AreSignedWithSameCertificate(
                    Assembly.GetExecutingAssembly().Location, wrapperPath))
                {
                    throw new SecurityException("EgHwProbeWrapper.dll not signed with same certificate");
                }

                // LoadFrom runs only after all three checks pass.
                return Assembly.LoadFrom(wrapperPath);
            }
            catch (Exception ex)
            {
                // Every failure is logged at error level and rethrown unchanged, so callers still
                // see the original exception type, such as a FileNotFoundException whose message
                // names the DLL.
                LogToFileAndETW("Error loading EgHwProbeWrapper.dll: " + ex.Message, 2);
                throw;
            }
        }

        // Get EgHwProbe energy efficient gaming platform probe type from EgHwProbeWrapper.dll
        private static Assembly? _egHwProbeWrapperAssembly = null;
        /// <summary>
        /// Cache used by both reflection calls. If loading throws, both fields stay null and the
        /// next call tries the whole load again; if the assembly loads but lacks the type, the
        /// assembly stays cached and every call throws TypeLoadException.
        /// </summary>
        private static Type? _egHwProbeType = null;
        private static Type GetEgHwProbeType()
        {
            if (_egHwProbeType == null)
            {
                if (_egHwProbeWrapperAssembly == null)
                {
                    _egHwProbeWrapperAssembly = LoadEgHwProbeWrapper();
                }
                // The lookup uses the namespace-qualified type name; GetType returns null rather
                // than throwing when it is absent.
                _egHwProbeType = _egHwProbeWrapperAssembly?.GetType("EgHwProbeWrapper.EgHwProbe");
                if (_egHwProbeType == null)
                {
                    throw new TypeLoadException("EgHwProbeWrapper.EgHwProbe type not found in EgHwProbeWrapper.dll");
                }
            }
            return _egHwProbeType;
        }

        /// <summary>
        /// Example: 'EgHwProbeApp.exe -RegKeyCheck -LogFile C:\logs\eg.txt 20' sets regKeyCheck,
        /// logs to that file and probes at ReleaseCandidate (20). With no arguments it probes at
        /// Official (30) with no file log.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine(string.Format("EgHwProbeApp.exe {0}", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion));

            // Stays 0 if the probe throws, which the summary line reports as the won't-install
            // case.
            int retval = 0;
            int supportLevel = Official;
            bool regKeyCheck = false;

            if (args?.Length > 0)
            {
                for (int argIndex = 0; argIndex < args.Length; ++argIndex)
                {
                    // Switch names are lowercased before comparison, so they match in any case;
                    // the values after them keep their case.
                    string argKey = args[argIndex].ToLower();
                    if (argKey == "-logfile")
                    {
                        // -logfile consumes the following argument as the path; when it is the
                        // last argument, the switch is ignored and file logging stays off.
                        argIndex++;
                        if (argIndex < args.Length)
                        {
                            LogFileName = args[argIndex];
                        }
                    }
                    else if (argKey == "-regkeycheck")
                    {
                        regKeyCheck = true;
                    }
                    else
                    {
                        // A numeric argument is the support level, and the last one given wins;
                        // any other argument leaves the level as it was.
                        if (int.TryParse(args[argIndex], out int level))
                        {
                            // int.TryParse also accepts a leading sign, so '-5' is taken as a
                            // level too.
                            supportLevel = level;
                        }
                    }
                }
            }

            if (regKeyCheck)
            {
                // Runs before the hardware probe and catches its own exceptions, so a WMI or
                // registry failure does not stop the probe.
                DoDchProbe();
            }

            try
            {
                // The same log path that LogToFileAndETW appends to is handed on to the wrapper.
                retval = DoesSystemMeetEnduranceGamingHwRequirements(supportLevel, LogFileName, regKeyCheck);

                // Called even after a probe failure; it returns '{}' rather than throwing when the
                // wrapper cannot be reached.
                string strJson = GetLastResultsAsJSON();
                Console.WriteLine();
                String msg1 = string.Format("[Probe Results as JSON]");
                Console.WriteLine(msg1);
                LogToFileAndETW(msg1, 0);
                Console.WriteLine(strJson);
                LogToFileAndETW(strJson, 0);
            }
            catch (FileNotFoundException ex)
            {
                // Separates a missing wrapper, whose exception message names the DLL, from any
                // other missing file.
                if (ex.Message.Contains("EgHwProbeWrapper.dll"))
                {
                    String msg3 = string.Format("Unable to load EgHwProbeWrapper.dll. Does the system have Visual Studio Redistributable 2017-2026 installed?");
                    Console.WriteLine();
                    Console.WriteLine(msg3);
                    LogToFileAndETW(msg3, 2);
                }
                else
                {
                    String msg3 = string.Format("Exception Message : {0}", ex.Message);
                    Console.WriteLine();
                    Console.WriteLine(msg3);
                    LogToFileAndETW(msg3, 2);
                }
            }
            catch (Exception ex)
            {
                String msg3 = string.Format("Exception Message : {0}", ex.Message);
                Console.WriteLine();
                Console.WriteLine(msg3);
                LogToFileAndETW(msg3, 2);
            }

            // A nonzero retval is reported as installable; for example, retval=1 at level 30
            // prints 'retval=1 : [Legacy EG .msi will Install] at SupportLevel=30'.
            String msg = string.Format("retval={0} : {1} at SupportLevel={2}", retval, retval != 0 ? "[Legacy EG .msi will Install]" : "[Legacy EG .msi won't Install]", supportLevel);
            Console.WriteLine();
            Console.WriteLine(msg);
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("EgHwProbeApp.exe is only for platforms that use the legacy EG .msi installer.");
            Console.WriteLine("To debug GameAssistService.exe startup issues, please use eg_trace.");
            Console.WriteLine();
            Console.WriteLine("Platforms with legacy .msi installer support: ADL, RPL, MTL, ARL, LNL, PTL, WCL.");
            Console.WriteLine("Platforms with GameAssist DCH driver support: PTL, WCL.");
            Console.WriteLine();
            Console.WriteLine("LNL and ARL can load GameAssist DCH driver without using ForceDCH but");
            Console.WriteLine("GameAssistProbe.exe does not report support for those platforms unless");
            Console.WriteLine("-AllowLegacyGpuDeviceIDs parameter is used.");
            Console.WriteLine();
            Console.WriteLine("RPL and MTL can be made to use DCH GameAssist driver by");
            Console.WriteLine("creating a string registry value 'ForceDCH' in HKLM\\SOFTWARE\\Intel\\EG ");
            Console.WriteLine("and specify one or more the Intel GPU Device ID in hex, without the 0x prefix.");
            Console.WriteLine("ex: ForceDCH='7D40,7D55,7DD5,7D45,7D60' ");
            // Only the summary line reaches the log file and ETW; the help text above goes to the
            // console alone.
            LogToFileAndETW(msg, 0);
        }

        // Rather than calling the native probe library's GetEgHwProbeDrvPath() method which has trouble finding
        // all required .sys files when called as a sub-process of another executable, use .NET's
        // Assembly.GetExecutingAssembly().Location to get the current folder, which will work for both
        // interactive and automated .msi installs.
        private static string GetThisAssemblyFolder()
        {
            // typeof(Program) resolves to this assembly, so the folder is the one holding this
            // program, whether it was started interactively or by the installer.
            Assembly? executingAssembly = Assembly.GetAssembly(typeof(Program));
            FileInfo fileInfo = new FileInfo(executingAssembly!.Location);
            string strResult = "";

            if (fileInfo.Directory != null)
            {
                // The result ends with a backslash so a file name can be appended directly; for
                // C:\App\EgHwProbeApp.dll it is 'C:\App\'.
                strResult = fileInfo.Directory.FullName + "\\";
                // The driver file check only feeds the log line; a missing file does not change
                // the result.
                bool bExists = File.Exists($"{strResult}piddrv64.sys");
                LogToFileAndETW(string.Format("EgHwProbeApp.Program.GetThisAssemblyFolder(): Assembly.Location={1}, drvpathExists={2}, return value = {0}", strResult, executingAssembly.Location, bExists), 4);
            }
            else
            {
                // With no directory the method returns an empty string, which is still passed to
                // the wrapper as the driver path.
                LogToFileAndETW(string.Format("EgHwProbeApp.Program.GetThisAssemblyFolder(): Assembly.Location={0}, Directory is null", executingAssembly.Location), 2);
            }

            return strResult;
        }

        /// <summary>
        /// Sends an error line to the console and to both log sinks at level 2.
        /// </summary>
        private static void OutputError(string msg)
        {
            Console.WriteLine(msg);
            LogToFileAndETW(msg, 2);
        }

        /// <summary>
        /// Static lock object taken by DoDchProbe, so only one thread at a time runs its WMI query
        /// and registry write.
        /// </summary>
        private static readonly object _wmilock = new object();

        // If file logging is enabled, this variable is set through command line argument parsing.
        private static string LogFileName = "";

        // Event Tracing for Windows (ETW) provider class for logging
        private static EventProvider ETW = new EventProvider(new Guid("{402955b8-0543-48f0-852d-c71c439bcf23}"));

        // Query WMI for the DCH GameAssist extension component and, if present, record it in the registry.
        private static void DoDchProbe()
        {
            // Lock prevents concurrency exception that is tricky to trace. This can happen when multiple OEM apps run a quick probe of all SKUs.
            lock (_wmilock)
            {
                try
                {
                    String msg1 = string.Format("EgHwProbeApp.Program.DoDchProbe() : Probing for presence of DCH GameAssist");
                    LogToFileAndETW(msg1, 0);
                    Console.WriteLine(msg1);

                    bool hasGaDch = false;
                    // WQL LIKE with a trailing % selects devices whose Name begins with the
                    // component name.
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format("Select * From Win32_PnPEntity where Name LIKE '{0}%'", "Intel(R) Game Assist Extension Component"));
                    if (searcher != null)
                    {
                        using (searcher)
                        {
                            ManagementObjectCollection collection = searcher.Get();
                            if (collection != null)
                            {
                                using (collection)
                                {
                                    // No matching device leaves hasGaDch false, which leads to the
                                    // not-found branch below.
                                    if (collection.Count > 0)
                                    {
                                        foreach (ManagementObject mo in collection)
                                        {
                                            // Each result's Name is checked again with StartsWith,
                                            // which, unlike WQL LIKE, is case-sensitive; the loop
                                            // stops at the first match.
                                            if (mo.GetPropertyValue("Name").ToString().StartsWith("Intel(R) Game Assist Extension Component"))
                                            {
                                                hasGaDch = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (hasGaDch)
                    {
                        String msg2 = string.Format("EgHwProbeApp.Program.DoDchProbe() : DCH GameAssist was found.");
                        LogToFileAndETW(msg2, 0);
                        Console.WriteLine(msg2);

                        // CreateSubKey opens the key under HKEY_LOCAL_MACHINE or creates it;
                        // writing there needs administrator rights, and a denial throws into the
                        // catch below.
                        RegistryKey? newkey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Intel\\EG");
                        if (newkey != null)
                        {
                            using (newkey)
                            {
                                string setvalmsg = string.Format("EgHwProbeApp.Program.DoDchProbe() : Setting {0}={1} in {2}", "EGSoCThrottling", 2, "SOFTWARE\\Intel\\EG");
                                LogToFileAndETW(setvalmsg, 0);
                                Console.WriteLine(setvalmsg);
                                // Written as a DWORD of 2, replacing any earlier value of the same
                                // name.
                                newkey.SetValue("EGSoCThrottling", 2, RegistryValueKind.DWord);
                            }
                        }
                        else
                        {
                            String msg3 = string.Format("EgHwProbeApp.Program.DoDchProbe() : Unable to open or create {0}", "SOFTWARE\\Intel\\EG");
                            LogToFileAndETW(msg3, 0);
                            Console.WriteLine(msg3);
                        }
                    }
                    else
                    {
                        String msg2 = string.Format("EgHwProbeApp.Program.DoDchProbe() : DCH GameAssist not found.");
                        LogToFileAndETW(msg2, 0);
                        Console.WriteLine(msg2);
                    }
                }
                catch (Exception ex)
                {
                    // WMI, registry and permission failures all end here and are logged at level
                    // 0, so callers never see an exception from this method.
                    String msg3 = string.Format("EgHwProbeApp.Program.DoDchProbe() : Unexpected exception during DCH probe : {0}", ex.Message);
                    Console.WriteLine();
                    Console.WriteLine(msg3);
                    LogToFileAndETW(msg3, 0);
                }
            }
        }

        // Runs the hardware probe through EgHwProbeWrapper.dll and returns its result.
        // A result of -1 means the service manager could not be opened.
        public static int DoesSystemMeetEnduranceGamingHwRequirements(int supportLevel, string logFilePath, bool regKeyCheck)
        {
            int retval = 0;

            // A null path is turned into an empty one, which means no file log.
            if (logFilePath == null)
            {
                logFilePath = "";
            }

            // If logging is enabled, create the log file if it doesn't exist
            if (logFilePath != "")
            {
                try
                {
                    if (!File.Exists(logFilePath))
                    {
                        try
                        {
                            // The file is created empty up front, with any missing parent
                            // folders as LogToFileAndETW creates them. If that fails, the path is
                            // cleared so the native probe does not try to log there.
                            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFilePath)));
                            // CreateText returns an open writer; it is closed at once so no handle
                            // is left on the new file.
                            File.CreateText(logFilePath).Close();
                        }
                        catch
                        {
                            LogToFileAndETW(string.Format("EgHwProbeApp.Program.DoesSystemMeetEnduranceGamingHwRequirements(): unable to create {0}", logFilePath), 4);
                            logFilePath = "";
                        }
                    }
                }
                catch
                {
                    LogToFileAndETW(string.Format("EgHwProbeApp.Program.DoesSystemMeetEnduranceGamingHwRequirements(): unable to find {0}. Setting to empty.", logFilePath), 4);
                    logFilePath = "";
                }
            }

            // Rather than calling the native probe library's GetEgHwProbeDrvPath() method which has trouble finding
            // all required .sys files when called as a sub-process of another executable, use .NET's
            // Assembly.GetExecutingAssembly().Location to get the current folder, which will work for both
            // interactive and automated .msi installs.
            string egHwProbeDrvPath = GetThisAssemblyFolder();

            // regKeyCheck is also passed unchanged to the wrapper below.
            if (regKeyCheck)
            {
                try
                {
                    DoDchProbe();
                }
                catch (Exception ex)
                {
                    OutputError(String.Format("\r\nError during DCH probe : {0}", ex.Message));
                }
            }

            try
            {
                // Call DoesSystemMeetEnduranceGamingHwRequirements(int supportLevel, string driverFilePath, string logFilePath, bool regKeyCheck)
                // in EgHwProbeWrapper.dll's EgHwProbe class, which in turns calls the native EgHwProbe(supportLevel, driverFilePath, logFilePath, regKeyCheck) method in EgHwProbe.dll.
                var egHwProbeType = GetEgHwProbeType();
                // Only a public static method of this name is looked up; if the wrapper had
                // overloads of it, GetMethod would throw AmbiguousMatchException.
                var method = egHwProbeType.GetMethod("DoesSystemMeetEnduranceGamingHwRequirements", BindingFlags.Static | BindingFlags.Public);

                if (method == null)
                {
                    throw new MethodAccessException("DoesSystemMeetEnduranceGamingHwRequirements method not found in EgHwProbeWrapper.EgHwProbe");
                }

                // Arguments go in the order supportLevel, driver folder, log path, regKeyCheck and
                // must match the wrapper's parameter types; the boxed result is unboxed to int. An
                // exception inside the wrapper arrives as TargetInvocationException, which is not
                // caught here and reaches the caller, as do SecurityException and
                // TypeLoadException from loading.
                retval = (int)method.Invoke(null, new object[] { supportLevel, egHwProbeDrvPath, logFilePath, regKeyCheck });
            }
            catch(FileNotFoundException ex)
            {
                // Only FileNotFoundException is handled here; retval then stays 0.
                if (ex.Message.Contains("EgHwProbeWrapper.dll"))
                {
                    OutputError("\r\nUnable to load EgHwProbeWrapper.dll. Does the system have Visual Studio Redistributable x64 2017-2026 installed?");
                }
                else
                {
                    OutputError(String.Format("\r\nException Message : {0}", ex.Message));
                }
            }
            if (retval == -1)
            {
                // Cannot open service manager
                OutputError("\r\nOpen SCManager. Did the installer launch with elevated/administrator privileges?");
            }
            return retval;
        }

        // Get the results of the last probe as JSON through the wrapper
        public static string GetLastResultsAsJSON()
        {
            try
            {
                var egHwProbeType = GetEgHwProbeType();
                // Uses the type cached by GetEgHwProbeType, so this reaches the same loaded
                // wrapper the probe call used.
                var method = egHwProbeType.GetMethod("GetLastResultsAsJSON", BindingFlags.Static | BindingFlags.Public);

                if (method == null)
                {
                    throw new MethodAccessException("GetLastResultsAsJSON method not found in EgHwProbeWrapper.EgHwProbe");
                }

                // The result is cast to string, so a null from the wrapper is returned as null.
                return (string)method.Invoke(null, null);
            }
            catch (Exception ex)
            {
                LogToFileAndETW("Error calling GetLastResultsAsJSON: " + ex.Message, 2);
                // Any failure, including a wrapper that cannot be loaded, yields the empty JSON
                // object '{}', so Main always has something to print.
                return "{}";
            }
        }
    }
}
