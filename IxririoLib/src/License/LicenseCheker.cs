/*
 * Makes and verifies machine-bound license keys. The hard key is HashUtil.Hash of the first volume
 * serial found plus "_", passed through Encryptor.EncodeStr. A key is valid when the first 14
 * characters of the key, with dashes stripped, match the first 14 of a hash over the hard key and
 * the key's own tail. The public CheckLicense also accepts keys made for "free_" plus the version
 * in place of a hard key, so such keys pass on any machine.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace Ixririo.Lib.License {
    public class LicenseCheker {
        public static string CreateHardKey() {
            String info = GetHardDiskSerialNumber() + "_";
            string key = HashUtil.Hash(info);
            key = Encryptor.EncodeStr(key);
            return key;
        }

        /// <summary>
        /// Pads the hash with sixteen zeros if it is shorter than 16 characters, keeps 16, and
        /// groups them as four blocks of four joined by dashes. A dash, then production, then
        /// option follow.
        /// </summary>
        public static string CreateLicense(string hardKey, int production, string option) {
            string license = HashUtil.Hash(hardKey + production + option);
            if (license.Length < 16) {
                license += "0000000000000000";
            }
            license = license.Substring(0, 16);
            return license.Substring(0, 4) + "-" + license.Substring(4, 4) + "-"
                    + license.Substring(8, 4) + "-" + license.Substring(12, 4) + "-"
                    + production + option;
        }
        
        public static bool CheckLicense(string license, string hardKey, string version, int production) {
            // Tries the machine's hard key first, then the version-wide "free_" key; either match
            // is enough.
            return CheckLicense(license, hardKey, production) || CheckLicense(license, "free_" + version, production);
        }

        private static bool CheckLicense(string license, string hardKey, int production) {
            try {
                // Keys shorter than 24 characters are rejected before any Substring call; any
                // other exception also yields false.
                if (license.Length < 24) {
                    return false;
                }
                // The hex digit at index 22 must equal the configured production number.
                int licenseProduct = Convert.ToInt32(license.Substring(22, 1), 16);
                if (licenseProduct != production) {
                    return false;
                }
                // Example: for "AAAA-BBBB-CCCC-DDDD-EEEE", Substring(17,7) is "DD-EEEE", which
                // becomes "DDEEEE". That tail is hashed with the hard key and compared with
                // "AAAABBBBCCCCDD", the first 14 stripped characters.
                string license_16 = license.Substring(17, 7).Replace("-", "");

                string license_15 = license.Replace("-", "");
                license_15 = license_15.Substring(0, 14);
                    
                string license_15_cheker = HashUtil.Hash(hardKey + license_16).Substring(0, 14);
                                        
                return license_15 == license_15_cheker;
            } catch (Exception) {
                return false;
            }
        }
        
        static private string GetHardDiskSerialNumber() {
            // Drives are tried in this order, and the first one reporting a string serial decides
            // the hard key, so adding or removing drives can change it.
            string[] drives = new string[] {"C","D","E","F","G","H","I","J","K","L","X","Y","Z"};
            foreach (string drive in drives) {
                ManagementObject disk = new ManagementObject("Win32_LogicalDisk=\"" + drive + ":\"");
                PropertyData data = disk.Properties["VolumeSerialNumber"];
                if (data != null) {
                    object value = data.Value;
                    if (value != null && value is string) {                                        
                        return (String)value;
                    } 
                }
            }
            return "";
		}
		
		private static string GetCpuInfo() {
			ManagementClass info = new ManagementClass("Win32_Processor");
			ManagementObjectCollection list = info.GetInstances();
			List<string> ainfo_list = new List<string>();
			foreach( ManagementObject queryObj in list ) {
				StringBuilder ainfo = new StringBuilder();
				ainfo.Append(queryObj["DeviceID"]);
				ainfo.Append(queryObj["Name"]);
				ainfo.Append(queryObj["MaxClockSpeed"]);
				ainfo.Append(queryObj["L2CacheSize"]);
				ainfo_list.Add(ainfo.ToString());
			}
			if (ainfo_list.Count == 0) {
				return "";
			}
			ainfo_list.Sort();
			return ainfo_list[0];
		}
    }
}
