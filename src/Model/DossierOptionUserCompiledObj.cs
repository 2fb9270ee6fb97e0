namespace MeltaNor.Model
{
    /// <summary>
    /// The driver's answer to one option of a case file.
    /// </summary>
    public class DossierOptionUserCompiledObj
    {
        public OptionObj Option { get; set; }
        public bool? IsSelected { get; set; }
        public string ValueSelected { get; set; }
    }
}
