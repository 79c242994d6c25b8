/*
 * Callbacks for changes to the license state, the license key and two time values passed as long.
 */
namespace Ixririo.Lib.License {
    public interface ILicenseListener {
        void LicenseStateChanged(LibLicense.State state);
        void LicenseKeyChanged(string licenseKey);
        void TimeAvailableChanged(long time);
        void TimeCheckLocalChanged(long time);
    }

}
