using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        /// <summary>
        /// The assembly's version as a short "v" string, such as "v1.2.0", or empty when it has
        /// none.
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            Version version = assembly.GetName().Version;
            return (version == null) ? string.Empty : "v" + version.ToString(3);
        }
    }
}
