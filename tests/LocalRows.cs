/*
 * Maps the app's local SQLite case-file table so tests can seed rows before a run and read them
 * back afterwards. Both static helpers open their own connection on MeltaNor.db3 in the given data
 * folder, create the table when it is absent, act, and dispose the connection before returning, so
 * no connection is held between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SQLite;

namespace MeltaNor.Tests
{
    /// <summary>
    /// The app's local case-file table, read from (or written to) its data folder.
    /// </summary>
    [Table("DossierTable")]
    public class LocalRow
    {
        /// <summary>
        /// DossierCode is the primary key, so a second insert with the same code fails instead of
        /// adding a duplicate row.
        /// </summary>
        [PrimaryKey] public string DossierCode { get; set; }
        public string DossierContent { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Status { get; set; }
        public string Page { get; set; }
        public string OwnerGuid { get; set; }
        public string RelatedMemberGuid { get; set; }
        public string DossierImageDataEntryStep1 { get; set; }
        public string DossierImageDataEntryStep2 { get; set; }
        public string PhotoCounterDataEntryStep2 { get; set; }
        public bool TriedToSend { get; set; }

        public static List<LocalRow> All(string data)
        {
            using var db = new SQLiteConnection(Path.Combine(data, "MeltaNor.db3"));
            // Creating the table first means reading a fresh data folder yields an empty list
            // rather than a missing-table error.
            db.CreateTable<LocalRow>();
            return db.Table<LocalRow>().ToList();
        }

        public static void Insert(string data, LocalRow row)
        {
            using var db = new SQLiteConnection(Path.Combine(data, "MeltaNor.db3"));
            db.CreateTable<LocalRow>();
            db.Insert(row);
        }
    }
}
