// Stand-in for the maker's licence library. It stands for a licence server, so it always
// refuses: the tool runs as the demo version, with the trial cap in force.
namespace LicenseApi
{
    public enum ToolVersion { Licensed, DemoVerion, Professional, Demo_Expired }

    public enum ModuleStatus { LicenseExpired, DaysRemaining }

    public class LicenseController
    {
        public LicenseController(int toolId, string toolName) { }

        public ToolVersion GetLicenceStatus(int timeout) => ToolVersion.DemoVerion;

        public ModuleStatus GetModuleStatus(int moduleId, string moduleName) => ModuleStatus.LicenseExpired;
    }
}

namespace Lib
{
    /// <summary>The library key is no part of this source: no key is made.</summary>
    public static class AsposeLicense
    {
        public static string Get() => "";
    }
}
