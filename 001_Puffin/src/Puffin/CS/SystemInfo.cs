/*
 * Collects hardware and operating system details for a short text summary, reading most values
 * through WMI queries on Win32 classes. Every property runs a fresh query on each access and
 * swallows any exception, returning an empty string, an empty or partial list, or a partial sum
 * instead. GetDescription combines CPU name, GPU names and total memory into three lines.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Puffin.CS
{
    public static class SystemInfo
    {
        public static string Manufacturer
        {
            get
            {
                string result = "";
                try
                {
                    ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                    // Only the first instance is used; with no instances the result stays empty.
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        result = (mo)["Manufacturer"].ToString();
                        break;
                    }
                }
                catch (Exception) { }
                return result;
            }
        }

        public static string Model
        {
            get
            {
                string result = "";
                try
                {
                    ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        result = (mo)["Model"].ToString();
                        break;
                    }
                }
                catch (Exception) { }
                return result;
            }
        }

        public static string OSVersion
        {
            get
            {
                // Reads the runtime's OS version rather than querying WMI.
                return Environment.OSVersion.ToString();
            }
        }

        public static string CpuName
        {
            get
            {
                string result = "";
                try
                {
                    ManagementClass mc = new ManagementClass("Win32_Processor");
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        result = (mo)["Name"].ToString();
                        break;
                    }
                }
                catch (Exception) { }
                return result;
            }
        }

        public static List<string> GpuNames
        {
            get
            {
                List<string> result = new List<string>();
                try
                {
                    ManagementClass mc = new ManagementClass("Win32_VideoController");
                    // Takes every video controller, so two adapters give two names; an exception
                    // midway keeps the names already added.
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        string gpuName = (mo)["Name"].ToString();
                        result.Add(gpuName);
                    }
                }
                catch (Exception) { }
                return result;
            }
        }

        public static ulong MemoryCapacity
        {
            get
            {
                ulong result = 0;
                try
                {
                    ManagementClass mc = new ManagementClass("Win32_PhysicalMemory");
                    // Sums the Capacity of each memory module, in bytes.
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        ulong capacity = (ulong)(mo)["Capacity"];
                        result += capacity;
                    }
                }
                catch (Exception) { }
                return result;
            }
        }

        public static string GetDescription()
        {
            string description = "";
            description += string.Format("Cpu: {0}\n", CpuName);
            // GPU names are joined with a slash, so two adapters appear as one slash-separated
            // entry.
            description += string.Format("Gpu: {0}\n", string.Join("/", GpuNames));
            // Integer division turns bytes into whole megabytes: two 8 GiB modules, 17179869184
            // bytes, give 16384 MB.
            description += string.Format("Memory: {0} MB\n", MemoryCapacity / 1024 / 1024);
            return description;
        }
    }
}
