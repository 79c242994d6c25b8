/*
 * Settings that LibLicense reads: the check URL, production number and version.
 */
namespace Ixririo.Lib.License {
    public class LicenseConfig {
        public string checkValidUrl;
        public long trialTimeout;
        public int production;
        public string version;
    }
}
