/*
 * Lists locally stored dossiers in two tabs, queued and sent, and lets the user restore a queued
 * dossier that is not closed. The constructor prunes old records, loads both lists once and shows
 * the queue. Tapping a queued item opens a yes/no popup. Confirming runs the permission and
 * location checks, puts the stored JSON into Session.CurrentDossier, picks a page to resume from,
 * inserts it below this page and pops back to it. The dossier field carries the tapped record from
 * the tap handler to the popup handler.
 */
using MeltaNor.Model;
using MeltaNor.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Plugin.Geolocator;
using Plugin.Permissions;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace MeltaNor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BackupPage : ContentPage
    {
        #region Fields

        /// <summary>
        /// Both lists are read once in the constructor and only swapped into the ListView
        /// afterwards, so database changes made later do not show until the page is rebuilt.
        /// </summary>
        private List<DossierTable> listSent;
        private List<DossierTable> listQueue;
        /// <summary>
        /// Set by OnDossierTapped and read when the popup is answered, so it always holds the most
        /// recently tapped dossier.
        /// </summary>
        private DossierTable dossier;
        /// <summary>
        /// Starts false, which matches the constructor showing listQueue, so the queue tab is
        /// active at first.
        /// </summary>
        private bool _isSendSelected;

        #endregion

        #region Ctor

        /// <summary>
        /// Costruttore
        /// </summary>
        public BackupPage()
        {
            try
            {
                this.InitializeComponent();
                NavigationPage.SetHasNavigationBar(this, false);
                imgLogo.Source = ImageSource.FromResource("MeltaNor.Images.Logo_it.png");
                this.versionLabel.Text = string.Format("v. {0}.{1}", Session.MAJOR_VERSION, Session.MINOR_VERSION);
                // Pruning runs before both reads, so removed dossiers appear in neither list.
                SqliteServices.GetInstance.RemoveOldDossiers();
                listSent = SqliteServices.GetInstance.GetDossiersSent();
                listQueue = SqliteServices.GetInstance.GetDossiersQueue();
                dossiersList.ItemsSource = listQueue;
                // Bindings in the XAML resolve against the translation table, not against dossier
                // data.
                this.BindingContext = Session.Translations;
                //Forza l'orientamento in portrait
                DependencyService.Get<IOrientationHandler>().ForcePortrait();
            }
            catch (Exception ex)
            {
                // Any failure here is only logged, so the page can still appear only partly set
                // up.
                Log.AddErrorEntry(ex, "BackupPage - BackupPage");
            }
        }

        #endregion

        #region Events

        void OnStackQueueClicked(object sender, EventArgs e)
        {
            try
            {
                // Without this guard, every click on the already active queue tab would add
                // another ItemTapped subscription, and one tap would then open several popups.
                if (!_isSendSelected)
                    return;
                _isSendSelected = false;
                stackQueue.BorderColor = Color.FromHex("#1b4a72");
                stackSent.BorderColor = Color.White;
                dossiersList.ItemsSource = listQueue;
                dossiersList.ItemTapped += OnDossierTapped;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "BackupPage - OnStackQueueClicked");
            }
        }

        void OnStackSentClicked(object sender, EventArgs e)
        {
            try
            {
                if (_isSendSelected)
                    return;
                _isSendSelected = true;
                stackSent.BorderColor = Color.FromHex("#1b4a72");
                stackQueue.BorderColor = Color.White;
                dossiersList.ItemsSource = listSent;
                // Removing the handler leaves sent dossiers visible but not restorable: tapping
                // them does nothing.
                dossiersList.ItemTapped -= OnDossierTapped;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "BackupPage - OnStackSentClicked");
            }
        }

        private async void OnDossierTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                dossier = (DossierTable)e.Item;
                // Closed dossiers are ignored without feedback. The comparison is case-sensitive,
                // and a null Status throws into the catch below.
                if (dossier.Status.Equals("Close"))
                    return;
                var lista = sender as ListView;
                // The list stays disabled while the popup is pushed, so a quick second tap cannot
                // start another restore. It is enabled again once the push has been awaited.
                lista.IsEnabled = false;
                PopupDialog popup = new PopupDialog("Ripristino del dossier", $"Sei sicuro di voler ripristare il dossier\r\n{dossier.DossierCode}?", string.Empty, true, true, Session.Translations["Button_yes"], Session.Translations["Button_no"], 75, 75, false);
                // Each tap creates a new popup with its own subscription, so a single answer is
                // handled once.
                popup.PopupClicked += PopupRipristino_PopupClicked;
                await Navigation.PushPopupAsync(popup, false);
                dossiersList.SelectedItem = null;
                lista.IsEnabled = true;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "BackupPage - OnDossierTapped");
            }
        }

        async void PopupRipristino_PopupClicked(object sender, PopupClickEventArgs e)
        {
            try
            {
                // Answering No closes the popup and leaves everything unchanged.
                if (e.Selected == PopupClickEventArgs.YesNo.No)
                    return;
                // If any check fails, the restore is abandoned. The user has already been alerted
                // or sent to the app settings.
                if (!await PermissionsAsync())
                    return;
                // This overwrites the session's current dossier, which the page built below reads.
                Session.CurrentDossier = JsonConvert.DeserializeObject<DossierObj>(dossier.DossierContent);
                Page pageDossier;
                // The stored page name chooses the page, and any other name falls back to
                // Dossiers. For example, "DataEntryStep2" gives DataEntryStep2, and "Summary"
                // gives Dossiers, which the checks below may still replace.
                if (dossier.Page.Equals("GpsLocatorTracking"))
                {
                    pageDossier = new GpsLocatorTracking(true);
                }
                else if (dossier.Page.Equals("DataEntryStep1"))
                {
                    pageDossier = new DataEntryStep1();
                }
                else if (dossier.Page.Equals("DataEntryStep2"))
                {
                    pageDossier = new DataEntryStep2();
                }
                else
                {
                    pageDossier = new Dossiers();
                }
                if (pageDossier is Dossiers)
                {
                    // The fallback only changes when both conditions hold. A "[GPS]" option with
                    // "TRK" requested goes to tracking. This test runs first, so when both the GPS
                    // and the photo conditions hold, tracking wins and the next block is skipped.
                    if (Session.CurrentDossier.RelatedOptions.Find(o => o.TypeName == "[GPS]") != null && Session.CurrentDossier.FeaturesRequested.Contains("TRK"))
                        pageDossier = new GpsLocatorTracking(true);
                }
                if (pageDossier is Dossiers)
                {
                    if (Session.CurrentDossier.RelatedOptions.Find(o => o.TypeName == "[Foto-Dossier]") != null && Session.CurrentDossier.FeaturesRequested.Contains("FOTO"))
                        pageDossier = new DataEntryStep1();
                }
                Log.AddErrorEntry("Dossier ripristinato", "BackupPage", false, "INFO");
                // Inserting below and then popping replaces this page in the stack, so going back
                // from the restored page skips this list.
                Navigation.InsertPageBefore(pageDossier, this);
                await Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "BackupPage - PopupRipristino_PopupClicked");
            }
        }

        async Task<bool> PermissionsAsync()
        {
            // The flag gathers the result of all three check groups. Each group still runs after
            // an earlier failure, so the user sees every alert that applies.
            bool ok = true;
            try
            {
                var statusCamera = await Permissions.CheckStatusAsync<Permissions.Camera>();
                var statusStorageWrite = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                var statusStorageRead = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
                if (statusCamera != PermissionStatus.Granted)
                {
                    statusCamera = await Permissions.RequestAsync<Permissions.Camera>();
                }
                if (statusStorageWrite != PermissionStatus.Granted)
                {
                    statusStorageWrite = await Permissions.RequestAsync<Permissions.StorageWrite>();
                }
                if (statusStorageRead != PermissionStatus.Granted)
                {
                    statusStorageRead = await Permissions.RequestAsync<Permissions.StorageRead>();
                }
                // A single alert covers camera and storage together. The app settings are then
                // opened so the user can grant them.
                if (statusCamera != PermissionStatus.Granted || statusStorageWrite != PermissionStatus.Granted || statusStorageRead != PermissionStatus.Granted)
                {
                    await DisplayAlert("Avviso", "Devi necessariamente permettere all' app di accedere alla camera e memoria", "Ok");
                    CrossPermissions.Current.OpenAppSettings();
                    ok = false;
                }
                var statusLocationWhenInUse = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                var statusLocationAlways = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
                if (statusLocationWhenInUse != PermissionStatus.Granted)
                {
                    statusLocationWhenInUse = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                }
                if (statusLocationAlways != PermissionStatus.Granted)
                {
                    statusLocationAlways = await Permissions.RequestAsync<Permissions.LocationAlways>();
                }
                // Both location levels are required, so a grant for when-in-use alone still fails.
                if (statusLocationWhenInUse != PermissionStatus.Granted || statusLocationAlways != PermissionStatus.Granted)
                {
                    await DisplayAlert("Avviso", "Devi necessariamente permettere all' app di accedere alla posizione", "Ok");
                    CrossPermissions.Current.OpenAppSettings();
                    ok = false;
                }
                // This checks the device's location service itself, not the app permission. The
                // user is only alerted and settings are not opened.
                if (!CrossGeolocator.Current.IsGeolocationAvailable || !CrossGeolocator.Current.IsGeolocationEnabled)
                {
                    await DisplayAlert("Avviso", "Devi attivare la posizione sul tuo dispositivo", "Ok");
                    ok = false;
                }

                return ok;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "BackupPage - PermissionsAsync");
                // An exception counts as a failed check, so the restore does not go ahead.
                return false;
            }
        }

        private async void OnIndietroClicked(object sender, EventArgs e)
        {
            // Going back leaves the stack unchanged apart from removing this page.
            await Navigation.PopAsync();
        }

        void OnSalvaClicked(object sender, EventArgs e)
        {

        }
        #endregion
    }
}
