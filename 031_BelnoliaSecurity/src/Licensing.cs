using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Belnolia.Security
{
    /// <summary>
    /// One piece of hardware as WMI describes it; a property WMI does not give stays null.
    /// </summary>
    class ComponentDescription
    {
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string Version { get; set; }
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// What this machine is, as sent to the vendor with a licence request (export -licensing).
    /// </summary>
    class LicensingManifest
    {
        public string SystemKey { get; set; }
        public string HardwareKey { get; set; }
        public string ActivationData { get; set; }
        public List<string> NetworkInterfaces { get; set; }
        public ComponentDescription Bios { get; set; }
        public ComponentDescription System { get; set; }
        public ComponentDescription Enclosure { get; set; }
        public List<ComponentDescription> Processors { get; set; }
    }

    /// <summary>
    /// Builds the licensing manifest of this machine. Nothing here makes or grants a licence: the
    /// vendor makes it from the manifest.
    /// </summary>
    static class Licensing
    {
        public static LicensingManifest Manifest
        {
            get
            {
                var manifest = new LicensingManifest();

                manifest.Bios = Query("Win32_BIOS", "Name", "Manufacturer", "Version", "SerialNumber").FirstOrDefault() ?? new ComponentDescription();
                manifest.System = Query("Win32_ComputerSystemProduct", "Name", "Vendor", "Version", "IdentifyingNumber").FirstOrDefault() ?? new ComponentDescription();
                manifest.Enclosure = Query("Win32_SystemEnclosure", "Name", "Manufacturer", "Version", "SerialNumber").FirstOrDefault() ?? new ComponentDescription();
                manifest.Processors = Query("Win32_Processor", "Name", "Manufacturer", "Version", "ProcessorId");
                manifest.NetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length > 0)
                    .Select(n => n.GetPhysicalAddress() + " " + n.Description).ToList();

                // The system key follows the Windows installation, the hardware key the serial
                // numbers of the machine; either is null when there is nothing to make it from.
                manifest.SystemKey = Hash(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string);
                manifest.HardwareKey = Hash(new[] { manifest.Bios.SerialNumber, manifest.System.SerialNumber, manifest.Enclosure.SerialNumber }.Concat(manifest.Processors.Select(p => p.SerialNumber)).ToArray());
                manifest.ActivationData = Hash(new[] { manifest.SystemKey ?? "", manifest.HardwareKey ?? "" }.Concat(manifest.NetworkInterfaces).ToArray());
                return manifest;
            }
        }

        private static List<ComponentDescription> Query(string wmiClass, string name, string manufacturer, string version, string serialNumber)
        {
            var results = new List<ComponentDescription>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM " + wmiClass))
                {
                    foreach (var item in searcher.Get())
                    {
                        results.Add(new ComponentDescription()
                        {
                            Name = Read(item, name),
                            Manufacturer = Read(item, manufacturer),
                            Version = Read(item, version),
                            SerialNumber = Read(item, serialNumber)
                        });
                    }
                }
            }
            catch
            {
                // No WMI (or no such class): the component is described as unknown.
            }
            return results;
        }

        private static string Read(ManagementBaseObject item, string property)
        {
            var value = item[property];
            return value == null ? null : value.ToString().Trim();
        }

        private static string Hash(params string[] values)
        {
            if (values.All(v => String.IsNullOrEmpty(v)))
                return null;
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(String.Join("|", values)))).Replace("-", "");
        }
    }
}
