// Stand-in for EgHwProbeWrapper.dll, the .NET wrapper of the native hardware probe EgHwProbe.dll,
// which this machine does not have. The probed platform is this machine's setting:
// EGHWPROBE_PLATFORM (a platform name such as MTL) and EGHWPROBE_PLATFORM_LEVEL (the support level
// that platform has reached, on Program's scale; unset is 0).
using System;
using System.IO;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace EgHwProbeWrapper
{
    public class EgHwProbe
    {
        private static string _lastResultsAsJSON = "{}";

        // Returns -1 when the service manager can't be opened (the process is not elevated), else 1
        // when the platform has reached supportLevel, else 0.
        public static int DoesSystemMeetEnduranceGamingHwRequirements(int supportLevel, string driverFilePath, string logFilePath, bool regKeyCheck)
        {
            string platform = Environment.GetEnvironmentVariable("EGHWPROBE_PLATFORM") ?? "";
            int platformLevel;
            int.TryParse(Environment.GetEnvironmentVariable("EGHWPROBE_PLATFORM_LEVEL"), out platformLevel);

            int result;
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                result = -1;
            }
            else
            {
                result = (platformLevel >= supportLevel) ? 1 : 0;
            }

            _lastResultsAsJSON = new JavaScriptSerializer().Serialize(new { platform, platformLevel, supportLevel, driverFilePath, regKeyCheck, result });
            if (!string.IsNullOrEmpty(logFilePath))
            {
                File.AppendAllText(logFilePath, string.Format("{0} : EgHwProbe : platform={1} at level {2}, SupportLevel={3}, result={4}{5}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), platform, platformLevel, supportLevel, result, Environment.NewLine));
            }
            return result;
        }

        public static string GetLastResultsAsJSON()
        {
            return _lastResultsAsJSON;
        }
    }
}
