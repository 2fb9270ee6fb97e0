/*
 * Keeps dossiers in a local SQLite table through one shared connection and lets the app save,
 * list, fetch and delete them. GetInstance builds the single instance and opens the connection
 * from the platform's IDatabaseConnection, creating the dossier table; the insert and the two list
 * queries also open it if the connection is still null. Rows are split by Status, "Pending" for
 * the queue and "Close" for sent ones, and the list queries filter by the user and related member
 * held in Session. Failures are logged and not rethrown; callers get false, an empty list, an
 * empty DossierTable or nothing.
 */
using MeltaNor.Helpers;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace MeltaNor.Services
{
    public class SqliteServices
    {
        /// <summary>
        /// Both fields are static, so every caller shares one instance and one connection.
        /// </summary>
        private static SqliteServices instance;
        private static SQLiteConnection db;
        public static SqliteServices GetInstance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SqliteServices();
                    // Runs only when the instance is first created; Initialize itself does nothing
                    // if db is already set.
                    Initialize();
                }
                return instance;
            }
        }

        private static void Initialize()
        {
            if (db == null)
            {
                db = DependencyService.Get<IDatabaseConnection>().DbConnection();
                // sqlite-net creates the table only when it is absent, so calling this on each
                // start keeps existing rows.
                db.CreateTable<DossierTable>();
            }
        }

        public bool InsertDossier(DossierTable dossier)
        {
            try
            {
                if (db == null)
                {
                    Initialize();
                }
                // Keyed on DossierCode: saving a dossier whose code already exists overwrites that
                // row instead of failing.
                db.InsertOrReplace(dossier);

                return true;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "SqliteServices - InsertDossier");
                return false;
            }
        }

        public List<DossierTable> GetDossiersSent()
        {
            List<DossierTable> lstResult = new List<DossierTable>();

            if (db == null)
            {
                Initialize();
            }
            try
            {
                // Without a logged user with a non-blank Guid and a current related member, the
                // method returns the empty list.
                if (Session.LoggedUser != null &&
                    !string.IsNullOrWhiteSpace(Session.LoggedUser.Guid) &&
                    Session.CurrentRelatedMember != null)
                {
                    var guid = Session.CurrentRelatedMember.Guid;
                    if (guid != null)
                    {
                        // The related member's Guid is turned into a string in a local before the
                        // query, so the filter compares against a plain string value.
                        string guidString = guid.ToString();
                        // Sent dossiers are those with Status "Close" that belong to both the
                        // logged user and the current related member.
                        lstResult = db.Table<DossierTable>().Where(x => x.Status.Equals("Close") && x.OwnerGuid == Session.LoggedUser.Guid && x.RelatedMemberGuid.Equals(guidString)).ToList();
                    }
                }

                return lstResult;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "SqliteServices - GetDossiersSent");
            }

            return lstResult;
        }

        public List<DossierTable> GetDossiersQueue()
        {
            List<DossierTable> lstResult = new List<DossierTable>();
            if (db == null)
            {
                Initialize();
            }
            try
            {
                if (Session.LoggedUser != null &&
                    !string.IsNullOrWhiteSpace(Session.LoggedUser.Guid) &&
                    Session.CurrentRelatedMember != null)
                {
                    var guid = Session.CurrentRelatedMember.Guid;
                    if (guid != null)
                    {
                        string guidString = guid.ToString();
                        // Same filter as GetDossiersSent but for Status "Pending", the dossiers
                        // still waiting in the queue.
                        lstResult = db.Table<DossierTable>().Where(x => x.Status.Equals("Pending") && x.OwnerGuid == Session.LoggedUser.Guid && x.RelatedMemberGuid.Equals(guidString)).ToList();

                    }
                }

                return lstResult;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "SqliteServices - GetDossiersQueue");
            }

            return lstResult;
        }

        public DossierTable GetDossier(string dossierCode)
        {
            try
            {
                var resultDossier = db.Table<DossierTable>().Where(x => x.DossierCode.Equals(dossierCode)).FirstOrDefault();

                // An unmatched code yields a new empty DossierTable rather than null, so callers
                // tell the cases apart by its null DossierCode.
                return resultDossier ?? new DossierTable();
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "SqliteServices - GetDossier");
                return new DossierTable();
            }
        }

        public DossierTable GetLastDossier()
        {
            try
            {
                string guid = Session.CurrentRelatedMember.Guid.ToString();
                // Picks the newest pending dossier of the current related member not yet tried,
                // ordered by CreatedOn, with no owner filter. Returns null when nothing matches,
                // while an exception, such as a missing related member, yields an empty
                // DossierTable.
                var resultDossier = db.Table<DossierTable>().Where(x => x.Status.Equals("Pending") && !x.TriedToSend && x.RelatedMemberGuid.Equals(guid)).OrderByDescending(x => x.CreatedOn).FirstOrDefault();

                return resultDossier;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "SqliteServices - GetLastDossier");
            }

            return new DossierTable();
        }

        public List<DossierTable> GetDossierTriedToSend()
        {
            try
            {
                string guid = Session.CurrentRelatedMember.Guid.ToString();
                // Counterpart of GetLastDossier: every pending dossier of the current related
                // member whose TriedToSend flag is set.
                return db.Table<DossierTable>().Where(x => x.Status.Equals("Pending") && x.TriedToSend && x.RelatedMemberGuid.Equals(guid)).ToList();

            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "SqliteServices - GetDossierTriedToSend");
            }

            return new List<DossierTable>();
        }

        public void RemoveDossier(DossierTable dossier)
        {
            try
            {
                // sqlite-net deletes by primary key, so only the DossierCode of the passed object
                // decides which row goes.
                db.Delete(dossier);
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "SqliteServices - RemoveDossier");
            }


        }

        public void RemoveOldDossiers()
        {


            try
            {
                // Loads closed dossiers of every owner and member, since this query has no Guid
                // filter.
                var closedDossiers = db.Table<DossierTable>().Where(x => x.Status.Equals("Close")).ToList();

                DateTime now = DateTime.Now;
                foreach (var dossier in closedDossiers)
                {
                    // Compares in local time: a dossier created 7.0 days ago is deleted, one
                    // created 6.9 days ago is kept.
                    if (now.Subtract(dossier.CreatedOn).TotalDays >= 7)
                    {
                        db.Delete(dossier);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "SqliteServices - RemoveOldDossiers");
            }


        }

    }
}
