namespace MeltaNor.Model
{
    /// <summary>
    /// A picture of a case file: its file name and its bytes as URL-encoded Base64.
    /// </summary>
    public class DossierImage
    {
        public string Name { get; set; }
        public string Content { get; set; }
    }
}
