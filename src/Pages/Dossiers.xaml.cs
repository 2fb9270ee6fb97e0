/*
 * Lists open dossiers fetched from the server, lets the user filter and pick one, and takes them
 * through claiming it. Each Appearing refreshes the user's extended info and starts a 30-second
 * polling loop that rebuilds the list and keeps the previous selection. Avanti copies the chosen
 * item into Session.CurrentDossier, checks device permissions and asks for confirmation. A
 * confirmed claim is assigned on the server, saved to the local SQLite store as "Pending" and
 * stops polling. A chain of popups then leads to GPS tracking, to data entry, or to closing the
 * case and replacing this page with a fresh list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeltaNor.Model;
using MeltaNor.Services;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MeltaNor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Dossiers : ContentPage
    {
        /// <summary>
        /// Checked both in the loop condition and before each delay. It is set on every Appearing
        /// and cleared only when a claim succeeds.
        /// </summary>
        private bool _keepPolling;
        /// <summary>
        /// Generation counter for polling loops. Each Appearing increments it and passes the new
        /// value in, so any older loop sees a mismatch at its next check and exits. Example: the
        /// first appearance starts loop 1; returning to the page makes it 2, and loop 1 ends when
        /// its pending delay finishes.
        /// </summary>
        private int _pollingLoop;
        /// <summary>
        /// Holds the last fetched list, keeping only items with a non-blank FeaturesRequested. The
        /// text filter searches this list rather than what is shown, so clearing the filter brings
        /// back every item. It stays null until the first fetch completes.
        /// </summary>
        private List<DossierObj> dossierItems;

        /// <summary>
        /// Needs Session.LoggedUser already set, because its CultureSuffix selects the embedded
        /// logo: a suffix X loads "MeltaNor.Images.Logo_X.png". Any exception during setup is
        /// logged and the page is still created.
        /// </summary>
        public Dossiers()
        {
            try
            {
                InitializeComponent();

                NavigationPage.SetHasNavigationBar(this, false);
                imgLogo.Source = ImageSource.FromResource("MeltaNor.Images.Logo_" + Session.LoggedUser.CultureSuffix + ".png");
                versionLabel.Text = String.Format("v. {0}.{1}", Session.MAJOR_VERSION, Session.MINOR_VERSION);
                // When there is no related member, the null-conditional operator yields null, and
                // the label shows "()".
                userLabel.Text = "(" + Session.CurrentRelatedMember?.Name + ")";
                // Runs on every appearance, including a return from a pushed page, so polling
                // restarts each time the page is shown again.
                this.Appearing += Dossiers_Appearing;
                // XAML bindings on this page resolve against the translations dictionary.
                this.BindingContext = Session.Translations;

                // Result blocks the constructor until the device-info task finishes.
                Log.AddDeviceLog(Session.GetLogDevice().Result, "Information of device");
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "Dossiers - Dossiers");
            }
        }

        /// <summary>
        /// If UpdateUserExtendedInfo throws, the catch skips everything after it, so no polling
        /// loop starts for this appearance.
        /// </summary>
        private async void Dossiers_Appearing(object sender, EventArgs e)
        {
            try
            {
                await ServiceManager.UpdateUserExtendedInfo(Session.Token);
                _keepPolling = true;
                // The pre-increment makes the new loop's number equal the field, which invalidates
                // every older loop. RetrieveDossiers is async void and is not awaited, so this
                // handler carries on while the first fetch runs.
                RetrieveDossiers(++_pollingLoop);
                // The selection is cleared and Avanti disabled until a cell is tapped again;
                // OnCellTapped re-enables it.
                dossiersList.SelectedItem = null;
                avantiButton.IsEnabled = false;
                logoutButton.IsEnabled = true;

                DependencyService.Get<IOrientationHandler>().ForcePortrait();
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "Dossiers - Dossiers_Appearing");
            }
        }

        /// <summary>
        /// Polls the open-case list every 30 seconds for as long as _keepPolling stays true. Each
        /// Appearing sets the flag and calls this again with a new loop number, and an earlier
        /// loop ends when it wakes, so only one loop runs. Claiming a case clears the flag, and the
        /// loop then ends after its current fetch, because the delay is skipped once the flag is
        /// false.
        /// </summary>
        private async void RetrieveDossiers(int loop)
        {
            try
            {
                while (_keepPolling && loop == _pollingLoop)
                {
                    // GetOpenDossierList catches its own errors and returns false, so a failed
                    // fetch does not end the loop. The result is ignored, and the next attempt
                    // comes after the delay.
                    await GetOpenDossierList();
                    if (_keepPolling)
                    {
                        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(30));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "Dossiers - RetrieveDossiers");
            }
        }

        /// <summary>
        /// Fetches open dossiers, replaces the list source and restores the prior selection.
        /// Returns false when any exception occurs; the spinner is stopped in finally either way.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> GetOpenDossierList()
        {
            try
            {
                loadingPannel.IsRunning = true;

                var dossiers = await ServiceManager.GetOpenDossiersAsync(Session.Token);

                // This is only a placeholder object; it is read only when wasSelected is true.
                DossierObj oldSelected = new DossierObj();
                bool wasSelected = false;

                if (dossiersList.SelectedItem != null)
                {
                    oldSelected = dossiersList.SelectedItem as DossierObj;
                    wasSelected = true;
                }

                dossiersList.ItemsSource = null;
                // Drops items whose FeaturesRequested is null, empty or whitespace.
                var dossierList = dossiers.Where(x => !string.IsNullOrWhiteSpace(x.FeaturesRequested)).ToList();
                dossierItems = dossierList;

                // Shows the full list. Text already in the filter box is applied again only on its
                // next change.
                dossiersList.ItemsSource = dossierItems;

                // The selection is matched by both Id and Guid because the list objects were
                // replaced. Example: if the user had selected Id 7 with Guid G and the refresh
                // still contains that pair, it is reselected. Otherwise nothing is selected,
                // Avanti keeps its state, and OnAvantiClicked returns early.
                if (wasSelected && dossierList.Any(x => x.Id.Equals(oldSelected.Id) && x.Guid.Equals(oldSelected.Guid)))
                {
                    dossiersList.SelectedItem = dossierList.First(x => x.Id.Equals(oldSelected.Id) && x.Guid.Equals(oldSelected.Guid));
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "Dossiers - GetDossiers");
                return false;
            }
            finally
            {
                loadingPannel.IsRunning = false;
            }
        }

        /// <summary>
        /// Performs a case-insensitive substring search on CodeAndCarLicense using the trimmed
        /// text. Example: " ab1 " matches "XAB123". Blank or whitespace-only text restores the
        /// whole list. FindAll builds a new list, so dossierItems stays complete.
        /// </summary>
        private void DossierFilterChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if ((!string.IsNullOrWhiteSpace(dossierFilter.Text)))
                {
                    this.dossiersList.ItemsSource = dossierItems.FindAll(m => m.CodeAndCarLicense.IndexOf(dossierFilter.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
                }
                else
                {
                    this.dossiersList.ItemsSource = dossierItems;
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "Dossiers - DossierFilterChanged");
            }
        }

        /// <summary>
        /// Enables Avanti without checking the selection; OnAvantiClicked handles a null selection.
        /// </summary>
        private void OnCellTapped(object sender, EventArgs e)
        {
            avantiButton.BackgroundColor = Helpers.StyleHelper.btn_primary;
            avantiButton.IsEnabled = true;
        }

        /// <summary>
        /// Shows a yes/no confirmation before logging out. The answer is handled by
        /// PopupCancel_PopupClicked.
        /// </summary>
        private async void OnLogoutClicked(object sender, EventArgs e)
        {
            try
            {
                PopupDialog dialog = new PopupDialog(Session.Translations["Dossier_Entry2_Dialog_title"], Session.Translations["SelectDossier_Dialog_Escape_text"], string.Empty, true, true, Session.Translations["Button_yes"], Session.Translations["Button_no"], 75, 75, false);
                dialog.PopupClicked += PopupCancel_PopupClicked;
                await Navigation.PushPopupAsync(dialog, false);
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "Dossiers - OnLogoutClicked");
            }
        }

        /// <summary>
        /// Only the first button ("yes") logs out. Any other choice leaves the session and
        /// page as they are.
        /// </summary>
        private async void PopupCancel_PopupClicked(object sender, PopupClickEventArgs e)
        {
            try
            {
                // Yes
                if (e.Selected == PopupClickEventArgs.YesNo.Yes)
                {
                    avantiButton.IsEnabled = false;
                    // The session is cleared before returning to the root page. The message
                    // broadcasts SEND_DOSSIER_STOP_TRY with false to any subscriber.
                    Session.ClearSession();
                    MessagingCenter.Send<object, bool>(this, "SEND_DOSSIER_STOP_TRY", false);
                    await Navigation.PopToRootAsync(false);
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "Dossiers - PopupCancel_PopupClicked");
            }
        }

        /// <summary>
        /// Avanti is disabled first, so a second tap cannot start another claim while the awaits
        /// below run. When nothing is selected, the method returns and Avanti stays disabled until
        /// a cell is tapped.
        /// </summary>
        private async void OnAvantiClicked(object sender, EventArgs e)
        {
            try
            {
                avantiButton.IsEnabled = false;
                DossierObj selected = dossiersList.SelectedItem as DossierObj;

                if (selected == null)
                {
                    return;
                }

                // Copies the fields into a new object, so later changes to AssignedTo, Status and
                // VehicleFounded do not touch the list item. RelatedOptions is the same list
                // reference. CurrentDossier is set before the permission check, even if that check
                // fails.
                Session.CurrentDossier = new DossierObj()
                {
                    Guid = selected.Guid,
                    CarLicense = selected.CarLicense,
                    GpsLongitute = selected.GpsLongitute,
                    CarLicenseDetected = selected.CarLicenseDetected,
                    AssignedTo = selected.AssignedTo,
                    DossierOptionsUserCompiled = selected.DossierOptionsUserCompiled,
                    GpsLatitude = selected.GpsLatitude,
                    UserId = selected.UserId,
                    RelatedOptions = selected.RelatedOptions,
                    Code = selected.Code,
                    CompanyCode = selected.CompanyCode,
                    CompletedAt = selected.CompletedAt,
                    Id = selected.Id,
                    Status = selected.Status,
                    VehicleFounded = selected.VehicleFounded,
                    FeaturesRequested = string.IsNullOrEmpty(selected.FeaturesRequested) ? "UNDEFINED" : selected.FeaturesRequested
                };

                // On failure the method returns with Avanti still disabled; tapping a cell enables
                // it again.
                bool everythingIsFine = await PermissionsAsync();
                if (!everythingIsFine)
                {
                    return;
                }

                // The "[dossier_code]" placeholder in the translated text is replaced by the
                // dossier Code.
                var text = Session.Translations["SelectDossier_Dialog_text"].Replace("[dossier_code]", Session.CurrentDossier.Code);
                PopupDialog dialog = new PopupDialog(Session.CurrentDossier.CodeAndCarLicense, text, string.Empty, true, true, Session.Translations["Button_yes"], Session.Translations["Button_no"], 75, 75, false, Session.CurrentDossier.FeaturesRequested);
                dialog.PopupClicked += PopupDossierConfirm_PopupClicked;
                await Navigation.PushPopupAsync(dialog, true);
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "Dossiers - OnAvantiClicked");
            }
        }

        /// <summary>
        /// Yes claims the dossier on the server for the current member. No re-enables both buttons
        /// so the user can choose again. A server failure or exception shows the connection message
        /// and leaves the page as it is.
        /// </summary>
        private async void PopupDossierConfirm_PopupClicked(object sender, PopupClickEventArgs e)
        {
            try
            {
                // Yes
                if (e.Selected == PopupClickEventArgs.YesNo.Yes)
                {
                    loadingPannel.IsRunning = true;
                    // AssignedTo is set before the request, so the server receives the member's
                    // name inside the dossier.
                    Session.CurrentDossier.AssignedTo = Session.CurrentRelatedMember.Name;

                    var response = await ServiceManager.AssignDossierToUserAsync(Session.Token, Session.CurrentDossier);

                    if (response.Success)
                    {
                        // Saves the claim locally as "Pending" on page "Dossier", keyed by
                        // CodeAndCarLicense. PopupVehicleIsPresent_PopupClicked later loads this
                        // row by the same key.
                        SqliteServices.GetInstance.InsertDossier(new DossierTable()
                        {
                            CreatedOn = DateTime.Now,
                            DossierCode = Session.CurrentDossier.CodeAndCarLicense,
                            DossierContent = Newtonsoft.Json.JsonConvert.SerializeObject(Session.CurrentDossier),
                            OwnerGuid = Session.LoggedUser.Guid,
                            Page = "Dossier",
                            RelatedMemberGuid = Session.CurrentRelatedMember.Guid.ToString(),
                            Status = "Pending"
                        });

                        // Stops polling; the running loop exits after its current fetch or delay.
                        _keepPolling = false;
                        Log.AddErrorEntry("Preso in carico il dossier", "Dossiers", false, "INFO");
                        // The tracking popup appears only when a related option has TypeName
                        // "[GPS]" and FeaturesRequested contains "TRK", case-sensitively. Example:
                        // a GPS option with FeaturesRequested "FOTO" leads to the vehicle-present
                        // question instead.
                        if (Session.CurrentDossier.RelatedOptions.Find(o => o.TypeName == "[GPS]") != null && Session.CurrentDossier.FeaturesRequested.Contains("TRK"))
                        {
                            PopupDialog dialog = new PopupDialog(Session.CurrentDossier.CodeAndCarLicense, Session.Translations["SelectDossier_Dialog_ready_title"], Session.Translations["SelectDossier_Dialog_ready_text"], Session.Translations["SelectDossier_Dialog_ready_text2"], true, false, Session.Translations["SelectDossier_Dialog_ready_button"], string.Empty, 150, 0, false);
                            dialog.PopupClicked += PopupGpsTracking_PopupClicked;
                            await Navigation.PushPopupAsync(dialog, false);
                        }
                        else
                        {
                            PopupDialog dialog = new PopupDialog(Session.Translations["Moving_Dialog_arrived_title"], Session.Translations["Moving_Dialog_arrived_text"], string.Empty, true, true, Session.Translations["Button_yes"], Session.Translations["Button_no"], 75, 75, false);
                            dialog.PopupClicked += PopupVehicleIsPresent_PopupClicked;
                            await Navigation.PushPopupAsync(dialog, false);
                        }
                    }
                    else
                    {
                        string message = Session.Translations != null && Session.Translations.ContainsKey("App_Connection_Problem") ? Session.Translations["App_Connection_Problem"] : "Connection error: please try again.";
                       await DisplayAlert("", message, "Ok");
                    }
                }
                // No
                else
                {
                    logoutButton.IsEnabled = true;
                    avantiButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "Dossiers - PopupDossierConfirm_PopupClicked");
                string message = Session.Translations != null && Session.Translations.ContainsKey("App_Connection_Problem") ? Session.Translations["App_Connection_Problem"] : "Connection error: please try again.";
                await DisplayAlert("", message, "Ok");
            }
        }

        /// <summary>
        /// Yes records tracking as enabled and opens the tracking page. No records it as disabled
        /// and stays here, with polling already stopped until the next Appearing.
        /// </summary>
        private async void PopupGpsTracking_PopupClicked(object sender, PopupClickEventArgs e)
        {
            try
            {
                // Yes
                if (e.Selected == PopupClickEventArgs.YesNo.Yes)
                {
                    Session.IsGpsTrackingEnabled = true;
                    await Navigation.PushAsync(new GpsLocatorTracking(true), false);
                }
                // No
                else
                {
                    Session.IsGpsTrackingEnabled = false;
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "Dossiers - PopupGpsTracking_PopupClicked");
            }
        }

        /// <summary>
        /// Yes marks the vehicle as found, updates the local row and the server, then opens photo
        /// data entry or closes the dossier. No builds a new closed row with the vehicle not found
        /// and sends it once. Each server failure re-shows the question with a toast; the spinner
        /// is stopped in finally.
        /// </summary>
        private async void PopupVehicleIsPresent_PopupClicked(object sender, PopupClickEventArgs e)
        {
            try
            {
                // Yes
                if (e.Selected == PopupClickEventArgs.YesNo.Yes)
                {
                    loadingPannel.IsRunning = true;
                    Session.CurrentDossier.VehicleFounded = true;

                    // Loads the row saved at claim time, using the same CodeAndCarLicense key.
                    var dossier = SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);
                    dossier.DossierContent = Newtonsoft.Json.JsonConvert.SerializeObject(Session.CurrentDossier);
                    // Page records the step to resume at.
                    dossier.Page = "DataEntryStep1";
                    SqliteServices.GetInstance.InsertDossier(dossier);

                    var updateResponse = await ServiceManager.UpdateDossierInfoAsync(Session.Token, Session.CurrentDossier);

                    if (updateResponse.Success)
                    {
                        // Photo entry needs a related option with TypeName "[Foto-Dossier]" and
                        // "FOTO" in FeaturesRequested. Otherwise the dossier is closed right here.
                        if (Session.CurrentDossier.RelatedOptions.Find(o => o.TypeName == "[Foto-Dossier]") != null && Session.CurrentDossier.FeaturesRequested.Contains("FOTO"))
                        {
                            await Navigation.PushAsync(new DataEntryStep1(), false);
                        }
                        else
                        {
                            Session.CurrentDossier.Status = "Closed";
                            Session.CurrentDossier.VehicleFounded = true;

                            dossier.DossierContent = Newtonsoft.Json.JsonConvert.SerializeObject(Session.CurrentDossier);
                            // The row is saved as closed and TriedToSend before the second server
                            // update, so the local record exists even if that call fails.
                            dossier.TriedToSend = true;
                            SqliteServices.GetInstance.InsertDossier(dossier);

                            var response = await ServiceManager.UpdateDossierInfoAsync(Session.Token, Session.CurrentDossier);

                            if (response.Success)
                            {
                                // After the server accepts the update, the local Status becomes
                                // "Close" and the current dossier is removed from the session.
                                dossier.Status = "Close";
                                SqliteServices.GetInstance.InsertDossier(dossier);
                                Session.RemoveCurrentDossier();

                                // A fresh list page is pushed before this one is removed, as when
                                // the vehicle is not present.
                                await Navigation.PushAsync(new Dossiers(), false);
                                Navigation.RemovePage(this);
                            }
                            else
                            {
                                // Pushes sender back as a popup, cast to PopupDialog, so the
                                // question can be answered again.
                                await Navigation.PushPopupAsync(sender as PopupDialog, true);
                                DependencyService.Get<IGetToast>().GetToast("Errore, riprova", "");

                            }
                        }
                    }
                    else
                    {
                        await Navigation.PushPopupAsync(sender as PopupDialog, true);
                        DependencyService.Get<IGetToast>().GetToast("Errore, riprova", "");
                    }
                }
                // No
                else
                {

                    loadingPannel.IsRunning = true;
                    Session.CurrentDossier.VehicleFounded = false;
                    Session.CurrentDossier.Status = "Closed";

                    // A new row is built here rather than loaded, marked TriedToSend and sent once
                    // with Status "Closed".
                    var dossier = new DossierTable()
                    {
                        CreatedOn = DateTime.Now,
                        DossierCode = Session.CurrentDossier.CodeAndCarLicense,
                        DossierContent = Newtonsoft.Json.JsonConvert.SerializeObject(Session.CurrentDossier),
                        OwnerGuid = Session.LoggedUser.Guid,
                        Page = "Dossier",
                        RelatedMemberGuid = Session.CurrentRelatedMember.Guid.ToString(),
                        Status = "Pending",
                        TriedToSend = true
                    };
                    SqliteServices.GetInstance.InsertDossier(dossier);
                    var response = await ServiceManager.UpdateDossierInfoAsync(Session.Token, Session.CurrentDossier);

                    if (response.Success)
                    {
                        dossier.Status = "Close";
                        SqliteServices.GetInstance.InsertDossier(dossier);
                        Session.RemoveCurrentDossier();
                        // The fresh list page is pushed before this page is removed.
                        await Navigation.PushAsync(new Dossiers(), false);
                        Navigation.RemovePage(this);
                    }
                    else
                    {
                        await Navigation.PushPopupAsync(sender as PopupDialog, true);
                        DependencyService.Get<IGetToast>().GetToast("Errore, riprova", "");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "Dossiers - PopupVehicleIsPresent_PopupClicked");
                string message = Session.Translations != null && Session.Translations.ContainsKey("App_Connection_Problem") ? Session.Translations["App_Connection_Problem"] : "Connection error: please try again.";
                await DisplayAlert("", message, "Ok");
                // After the alert, sender is shown again as a popup so the user can retry.
                await Navigation.PushPopupAsync(sender as PopupDialog, true);
            }
            finally
            {
                loadingPannel.IsRunning = false;
            }
        }

        /// <summary>
        /// Returns true only if camera, both storage permissions, both location permissions and an
        /// enabled geolocator are all available. A failed group shows an alert and opens app
        /// settings, but checking continues, so every missing group is reported in one pass. An
        /// exception re-enables both buttons and returns false.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> PermissionsAsync()
        {
            bool ok = true;

            try
            {
                PermissionStatus statusCamera = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.Camera>();
                PermissionStatus statusStorageWrite = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.StorageWrite>();
                PermissionStatus statusStorageRead = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.StorageRead>();

                // Each permission is requested only when its checked status is not Granted; the
                // status after the request decides the result.
                if (statusCamera != PermissionStatus.Granted)
                {
                    statusCamera = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Camera>();
                }
                if (statusStorageWrite != PermissionStatus.Granted)
                {
                    statusStorageWrite = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.StorageWrite>();
                }
                if (statusStorageRead != PermissionStatus.Granted)
                {
                    statusStorageRead = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.StorageRead>();
                }

                if (statusCamera != PermissionStatus.Granted || statusStorageWrite != PermissionStatus.Granted || statusStorageRead != PermissionStatus.Granted)
                {
                    await DisplayAlert("Avviso", "Devi necessariamente permettere all' app di accedere alla camera e memoria", "Ok");
                    Plugin.Permissions.CrossPermissions.Current.OpenAppSettings();
                    ok = false;
                }

                PermissionStatus statusLocationWhenInUse = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
                PermissionStatus statusLocationAlways = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationAlways>();

                if (statusLocationWhenInUse != PermissionStatus.Granted)
                {
                    statusLocationWhenInUse = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
                }
                if (statusLocationAlways != PermissionStatus.Granted)
                {
                    statusLocationAlways = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationAlways>();
                }

                // Both when-in-use and always location access are required.
                if (statusLocationWhenInUse != PermissionStatus.Granted || statusLocationAlways != PermissionStatus.Granted)
                {
                    await DisplayAlert("Avviso", "Devi necessariamente permettere all' app di accedere alla posizione", "Ok");
                    Plugin.Permissions.CrossPermissions.Current.OpenAppSettings();
                    ok = false;
                }

                // A device without geolocation, or with location turned off, fails this check even
                // when all permissions are granted. In that case there is no settings redirect.
                if (!Plugin.Geolocator.CrossGeolocator.Current.IsGeolocationAvailable || !Plugin.Geolocator.CrossGeolocator.Current.IsGeolocationEnabled)
                {
                    await DisplayAlert("Avviso", "Devi attivare la posizione sul tuo dispositivo", "Ok");
                    ok = false;
                }

                return ok;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "Dossiers - PermissionsAsync");
                logoutButton.IsEnabled = true;
                avantiButton.IsEnabled = true;
                return false;
            }
        }

        /// <summary>
        /// Returning true consumes the hardware back press, so the page is left only through logout
        /// or the navigation it starts itself.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// The button is disabled while BackupPage is pushed, so a double tap cannot push it twice.
        /// It is re-enabled once the push completes.
        /// </summary>
        private async void OnBackupClicked(object sender, EventArgs e)
        {
            try
            {
                Xamarin.Forms.Button button = sender as Xamarin.Forms.Button;
                button.IsEnabled = false;
                await this.Navigation.PushAsync(new BackupPage());
                button.IsEnabled = true;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "Dossiers - OnBackupClicked");
            }
        }
    }
}
