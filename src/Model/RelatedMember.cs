namespace MeltaNor.Model
{
    /// <summary>
    /// A member (driver) of the user's company.
    /// </summary>
    public class RelatedMember
    {
        public string Guid { get; set; }
        public string Name { get; set; }
    }
}
