using System.Collections.Generic;

namespace MeltaNor.Model
{
    /// <summary>
    /// One option of a case file; TypeName tells its kind, such as "[Sì / No]" or "[Foto]".
    /// </summary>
    public class OptionObj
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string TypeName { get; set; }
        public string OptionImageButtonTitle { get; set; }
        public string OptionImageImagePrefix { get; set; }
        public bool OptionImageHasMultiImages { get; set; }
        public bool OptionImageIsRequired { get; set; }
        public List<OptionValueObj> ValueList { get; set; } = new List<OptionValueObj>();
    }

    public class OptionValueObj
    {
        public string Value { get; set; }
    }
}
