/*
 * Holds two integer status codes for a license check response.
 */
namespace Ixririo.Lib.License {
    public class ResponseLicenseCheck {
        public int status;
        public int licenseStatus;    
    }
}
