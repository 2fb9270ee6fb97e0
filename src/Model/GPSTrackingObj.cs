/*
 * A GPS tracking record: latitude and longitude tied to a case file id, with driver, mission,
 * transaction and event type as text.
 */
namespace MeltaNor.Model
{
    public class GPSTrackingObj
    {
        public int DossierId { get; set; }
        public string DriverCode { get; set; }
        public string EventType { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string MissionCode { get; set; }
        public string TransactionId { get; set; }
    }
}
