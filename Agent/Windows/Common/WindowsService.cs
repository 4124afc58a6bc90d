/*
 * Stores and reads one string, the HTTP API address, under a fixed key path beneath
 * HKEY_LOCAL_MACHINE\SOFTWARE. The writer creates any missing keys along the way, and the reader
 * returns null when a key or the value is absent.
 */
using Microsoft.Win32;
using System;

namespace Agent.Windows.Common
{
    public static class WindowsService
    {
        public static void WriteHttpApiAddressToRegistry(string address)
        {
            if (address == null) {
                throw new ArgumentNullException(nameof(address));
            }

            // CreateSubKey opens each key if it already exists or creates it if not, so the write
            // also works when no key in the path exists yet.
            using (var subKey0 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE"))
            {
                using (var subKey1 = subKey0.CreateSubKey(@"Caltetix"))
                {
                    using (var subKey2 = subKey1.CreateSubKey(@"GeoNet"))
                    {
                        using (var winServiceRegistryKey = subKey2.CreateSubKey(@"HttpService"))
                        {
                            winServiceRegistryKey.SetValue(@"HttpApiAddress", address);
                        }
                    }
                }
            }
        }

        public static string GetHttpApiAddressFromRegistry()
        {
            // The null-conditional chain stops at the first missing key and yields null. A stored
            // value that is not a string makes the cast throw.
            return (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE")
                ?.OpenSubKey(@"Caltetix")
                ?.OpenSubKey(@"GeoNet")
                ?.OpenSubKey(@"HttpService")
                ?.GetValue(@"HttpApiAddress", null);
        }
    }
}
