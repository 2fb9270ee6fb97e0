using System;
using System.Collections.Generic;

namespace MeltaNor.Model
{
    /// <summary>
    /// A case file as the back end sends and receives it.
    /// </summary>
    public class DossierObj
    {
        public int Id { get; set; }
        public string Guid { get; set; }
        public string Code { get; set; }
        public string CarLicense { get; set; }
        public string CarLicenseDetected { get; set; }
        /// <summary>
        /// Key of the local row and text of the list rows, for example "D100 - AB123CD"; it follows
        /// the plate when the plate changes.
        /// </summary>
        public string CodeAndCarLicense => $"{Code} - {CarLicense}";
        public string AssignedTo { get; set; }
        public string UserId { get; set; }
        public string CompanyCode { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string Status { get; set; }
        public bool VehicleFounded { get; set; }
        public string FeaturesRequested { get; set; }
        public string Notes { get; set; }
        public string GpsLatitude { get; set; }
        public string GpsLongitute { get; set; }
        public List<OptionObj> RelatedOptions { get; set; } = new List<OptionObj>();
        public List<DossierOptionUserCompiledObj> DossierOptionsUserCompiled { get; set; } = new List<DossierOptionUserCompiledObj>();
    }
}
