/*
 * Reports the name and version of the running application's assembly, read once into the static
 * Current instance.
 */
using System;
using System.Reflection;

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    public class SystemInfo
    {
        /// <summary>
        /// Private, so Current is the only instance.
        /// </summary>
        private SystemInfo(AssemblyName assemblyName)
        {
            ApplicationName = assemblyName.Name;
            ApplicationVersion = assemblyName.Version;
        }

        // A test host may have no entry assembly.
        public static SystemInfo Current { get; } = new SystemInfo((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName());

        public string ApplicationName { get; }

        public Version ApplicationVersion { get; }
    }
}
