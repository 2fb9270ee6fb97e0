/*
 * Describes the row stored per dossier in the local SQLite table, tagged with status, owner and
 * related member so queries can filter by them.
 */
using SQLite;
using System;

namespace MeltaNor.Services
{
    public class DossierTable
    {
        /// <summary>
        /// Unique key; saving a row whose code already exists replaces that row.
        /// </summary>
        [PrimaryKey]
        public string DossierCode { get; set; }
        public string DossierContent { get; set; }
        [NotNull]
        public DateTime CreatedOn { get; set; }
        [NotNull]
        public string Status { get; set; }
        [NotNull]
        public string Page { get; set; }
        [NotNull]
        public string OwnerGuid { get; set; }
        [NotNull]
        public string RelatedMemberGuid { get; set; }
        public string DossierImageDataEntryStep1 { get; set; }
        public string DossierImageDataEntryStep2 { get; set; }
        public string PhotoCounterDataEntryStep2 { get; set; }
        public bool TriedToSend { get; set; }
    }
}
