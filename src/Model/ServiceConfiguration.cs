/*
 * An endpoint URL plus a nested notification setting holding a sender id.
 */
namespace MeltaNor.Model
{
    public class ServiceConfiguration
    {
        public string EndpointURL { get; set; }
        public NotificationConfiguration Notification { get; set; }
    }

    public class NotificationConfiguration
    {
        public string SenderID { get; set; }
    }
}
