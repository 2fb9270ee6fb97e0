/*
 * A log entry made only of text fields: app country and version, user and driver, case file code
 * and section, exception and level, and the device's model, platform and version.
 */
namespace MeltaNor.Model
{
    public class LogAppObj
    {
        public string AppCountry { get; set; }
        public string AppVersion { get; set; }
        public string DriverName { get; set; }
        public string DossierCode { get; set; }
        public string Section { get; set; }
        public string UserGuid { get; set; }
        public string Username { get; set; }
        public string Exception { get; set; }
        public string DeviceModel { get; set; }
        public string DevicePlatform { get; set; }
        public string DeviceVersion { get; set; }
        public string DeviceVersionNumber { get; set; }
        public string Level { get; set; }
    }
}
