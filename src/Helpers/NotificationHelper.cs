namespace MeltaNor.Helpers
{
    /// <summary>
    /// Sender type and message name of the GPS tracking notification.
    /// </summary>
    public class NotificationHelper
    {
        public const string GpsTrackingNotificationMessage = "GPS_TRACKING_NOTIFICATION";
    }
}
