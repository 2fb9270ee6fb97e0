/*
 * Pairs a user's Guid with a receiver id, both as text.
 */
namespace MeltaNor.Model
{
    public class UserExtendedInformationObj
    {
        public string ReceiverId { get; set; }
        public string UserGuid { get; set; }
    }
}
