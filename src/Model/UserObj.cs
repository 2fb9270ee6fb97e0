namespace MeltaNor.Model
{
    /// <summary>
    /// Profile of the signed-in user, as GetUserInfo returns it.
    /// </summary>
    public class UserObj
    {
        public string Guid { get; set; }
        public string Username { get; set; }
        public string CultureSuffix { get; set; }
        public bool EnableLog { get; set; }
    }
}
