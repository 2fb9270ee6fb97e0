/*
 * Lists the company's related members, lets the user pick one and go on to the dossier list, and
 * on the first such step starts a background timer that resends locally stored dossiers. The
 * constructor fires off async loads for configuration, the OpenALPR key and the member list
 * without awaiting them, so they finish in any order and write their results into Session or the
 * members field. Appearing refreshes extended user info and resets the selection and the forward
 * button. Tapping a member enables that button, and pressing it may offer to restore the last
 * incomplete dossier before opening the dossier page. Confirming logout sends a stop message that
 * the resend timer reads, then pops to the root page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeltaNor.Helpers;
using MeltaNor.Model;
using MeltaNor.Services;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MeltaNor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActiveUsers
    {
        /// <summary>
        /// Unfiltered member list from the company info, kept apart from the list's ItemsSource so
        /// OnFilterChanged can always filter from it and restore it when the filter is cleared.
        /// </summary>
        private List<RelatedMember> members;
        /// <summary>
        /// Set by the first forward tap, so one page instance starts the three-minute resend timer
        /// at most once.
        /// </summary>
        private bool resendTimerStarted;

        /// <summary>
        /// init component for active users
        /// </summary>
        public ActiveUsers()
        {
            // InitializeComponent must come first because every later line touches named controls;
            // the three Get calls are async void, so the constructor returns before they finish
            // and each one catches and logs its own errors.
            try
            {
                InitializeComponent();
                NavigationPage.SetHasNavigationBar(this, false);

                //logo
                imgLogo.Source = ImageSource.FromResource("MeltaNor.Images.Logo_" + Session.LoggedUser.CultureSuffix + ".png");

                //ver info
                versionLabel.Text = string.Format("v. {0}.{1}", Session.MAJOR_VERSION, Session.MINOR_VERSION);

                //get configuration
                GetConfiguration();

                //openalpr key
                GetOpenALPRKey();

                //get users from company
                GetSoccorritori();

                //bind appearing
                Appearing += ActiveUsers_Appearing;

                //bind translation
                BindingContext = Session.Translations;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "ActiveUsers - ActiveUsers");
            }
        }

        /// <summary>
        /// Appearing action
        /// </summary>
        private async void ActiveUsers_Appearing(object sender, EventArgs e)
        {
            try
            {
                // The refresh is awaited first; if it throws, the selection reset and button
                // disable below are skipped and only the log entry is written.
                await ServiceManager.UpdateUserExtendedInfo(Session.Token);

                soccorritoriList.SelectedItem = null;
                avantiButton.IsEnabled = false;

                //Forza il portrait mode
                DependencyService.Get<IOrientationHandler>().ForcePortrait();
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "ActiveUsers - ActiveUsers_Appearing");
            }
        }

        /// <summary>
        /// Chiave di openalpr
        /// </summary>
        private async void GetOpenALPRKey()
        {
            try
            {
                // Both a failed result and a thrown exception fall back to the same fixed string,
                // so after this method Session.OpenALPRKey is set on every path.
                ServiceManager.OpenAlprKeyResults results = await ServiceManager.GetOpenAlprKeyAsync(Session.Token);
                Session.OpenALPRKey = (results.Success) ? results.Keys.SecretKey : "YOUR_OPENALPR_SECRET_KEY";
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "ActiveUsers - getOpenALPRKey");
                Session.OpenALPRKey = "YOUR_OPENALPR_SECRET_KEY";
            }
        }

        /// <summary>
        /// Get soccorritori
        /// </summary>
        private async void GetSoccorritori()
        {
            try
            {
                // The spinner is turned off in finally, so it stops on success, on a null result
                // and on an exception alike.
                loadingPanel.IsRunning = true;
                CompanyInfo companyInformation = await ServiceManager.GetCompanyInfoAsync(Session.Token);
                // A null CompanyInfo is swapped for an empty one so reading RelatedMembers does
                // not throw; the list then binds whatever that empty object holds.
                companyInformation = companyInformation ?? new CompanyInfo();
                members = companyInformation.RelatedMembers;
                soccorritoriList.ItemsSource = members;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "ActiveUsers - getSoccorritori");
            }
            finally
            {
                loadingPanel.IsRunning = false;
            }
        }

        /// <summary>
        /// Configurazioni
        /// </summary>
        private async void GetConfiguration()
        {
            try
            {
                // ConfigurationSettings ends up null both on a failed result and on an exception,
                // so code reading it must handle null.
                ServiceManager.ConfigurationResults results = await ServiceManager.GetConfigurationAsync(Session.Token);
                Session.ConfigurationSettings = results.Success ? results.Configurations : null;

                // The check compares two Session constants and runs after the configuration call;
                // for example, a current version of 3 against a required 4 opens a popup with only
                // a confirm button.
                if (Session.APP_CURRENT_VERSION < Session.APP_MIN_VERSION_REQUIRED)
                {
                    // Impostazioni popup
                    PopupDialog popupAppObsolete = new PopupDialog(
                            title: Session.Translations["App_MinVersion_warning_title"],
                            body: Session.Translations["App_MinVersion_warning_body"],
                            footer: string.Empty,
                            confirmButtonIsVisible: true,
                            cancelButtonIsVisibile: false,
                            confirmText: Session.Translations["App_MinVersion_warning_button"],
                            cancelText: string.Empty,
                            confirmButtonWidth: 150,
                            cancelButtonWidth: 0,
                            textAlignment: false
                    );
                    popupAppObsolete.PopupClicked += PopupAppObsolete_PopupClicked;

                    // Apertura popup
                    await Navigation.PushPopupAsync(popupAppObsolete, false);
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "ActiveUsers - getConfiguration");
                Session.ConfigurationSettings = null;
            }
        }

        /// <summary>
        /// Conferma popup di versione obsoleta
        /// </summary>
        private void PopupAppObsolete_PopupClicked(object sender, PopupClickEventArgs e)
        {

            try
            {
                // The popup shows no cancel button, so confirming is the only choice, and it sends
                // the user to a new login page.
                if (e.Selected == PopupClickEventArgs.YesNo.Yes)
                {
                    Navigation.PushAsync(new LoginPage(), false);
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "ActiveUsers - PopupAppObsolete_PopupClicked");
            }

        }

        /// <summary>
        /// OnFilterChanged
        /// </summary>
        private void OnFilterChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Matching is a case-insensitive substring test on the trimmed filter, so typing "
                // ros " keeps a member named "Rossi"; empty or whitespace-only text restores the
                // full list. If members is still null, FindAll throws and the error is only
                // logged.
                if (!string.IsNullOrWhiteSpace(userFilter.Text))
                {
                    soccorritoriList.ItemsSource =
                        members.FindAll(m => m.Name.IndexOf(userFilter.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
                }
                else
                {
                    soccorritoriList.ItemsSource = members;
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "ActiveUsers - OnFilterChanged");
            }
        }

        /// <summary>
        /// OnCellTapped
        /// </summary>
        private void OnCellTapped(object sender, EventArgs e)
        {
            // Any tap enables the button; OnAvantiClicked still checks the selection itself before
            // acting.
            avantiButton.BackgroundColor = StyleHelper.btn_primary;
            avantiButton.IsEnabled = true;
        }

        /// <summary>
        /// OnLogoutClicked
        /// </summary>
        private async void OnLogoutClicked(object sender, EventArgs e)
        {
            try
            {
                PopupDialog popupCancel = new PopupDialog(
                                title: Session.Translations["Dossier_Entry2_Dialog_title"],
                                body: Session.Translations["SelectDossier_Dialog_Escape_text"],
                                footer: string.Empty,
                                confirmButtonIsVisible: true,
                                cancelButtonIsVisibile: true,
                                confirmText: Session.Translations["Button_yes"],
                                cancelText: Session.Translations["Button_no"],
                                confirmButtonWidth: 75,
                                cancelButtonWidth: 75,
                                textAlignment: false
                );
                popupCancel.PopupClicked += PopupCancel_PopupClicked;

                // Apertura popup
                await Navigation.PushPopupAsync(popupCancel, false);
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "ActiveUsers - OnLogoutClicked");
            }
        }

        /// <summary>
        /// Conferma popup di cancellazione
        /// </summary>
        private async void PopupCancel_PopupClicked(object sender, PopupClickEventArgs e)
        {
            try
            {
                if (e.Selected == PopupClickEventArgs.YesNo.Yes)
                {
                    // The stop message carries false; the handler subscribed in OnAvantiClicked
                    // stores it in repeat, so the timer's next tick returns false and the timer
                    // ends.
                    avantiButton.IsEnabled = false;
                    MessagingCenter.Send<object, bool>(this, "SEND_DOSSIER_STOP_TRY", false);
                    await Navigation.PopToRootAsync(false);
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "ActiveUsers - PopupCancel_PopupClicked");
            }
        }

        /// <summary>
        /// OnAvantiClicked
        /// </summary>
        private async void OnAvantiClicked(object sender, EventArgs e)
        {
            try
            {
                // Two guards: nothing happens when no row is selected or when the selected item is
                // not a RelatedMember.
                if (soccorritoriList.SelectedItem == null) return;

                RelatedMember member = soccorritoriList.SelectedItem as RelatedMember;

                if (member == null) return;

                // Disabled at once so a second tap cannot start another navigation; it stays off
                // until a member is tapped again.
                avantiButton.IsEnabled = false;

                Session.CurrentRelatedMember = member;
                // The restore offer appears only when the dossier queue has entries and a last
                // dossier exists; its body deserializes that dossier's content to show its code
                // and licence plate.
                if (SqliteServices.GetInstance.GetDossiersQueue().Any())
                {
                    DossierTable lastDossier = SqliteServices.GetInstance.GetLastDossier();

                    if (lastDossier != null)
                    {
                        // Impostazioni popup
                        PopupDialog popupBackup = new PopupDialog(
                                title: $"Ripristino dossier",
                                body: "Vuoi ripristinare l'ultimo dossier incompleto? \n (" + JsonConvert.DeserializeObject<DossierObj>(lastDossier.DossierContent).CodeAndCarLicense + ")",
                                footer: string.Empty,
                                confirmButtonIsVisible: true,
                                cancelButtonIsVisibile: true,
                                confirmText: Session.Translations["Button_yes"],
                                cancelText: Session.Translations["Button_no"],
                                confirmButtonWidth: 75,
                                cancelButtonWidth: 75,
                                textAlignment: false
                        );
                        popupBackup.PopupClicked += PopupBackup_PopupClicked;

                        // Apertura popup
                        await Navigation.PushPopupAsync(popupBackup);
                    }
                }
                // The timer callback below reads this captured local, and the stop-message
                // subscription is the only thing that changes it.
                bool repeat = true;

                MessagingCenter.Subscribe<object, bool>(this, "SEND_DOSSIER_STOP_TRY",
                    (s, r) =>
                    {
                        repeat = r;
                    }
                );

                await System.Threading.Tasks.Task.Run(() =>
                {
                    // The timer fires every three minutes. Returning repeat keeps it running, and
                    // returning false ends it. Only the first tap on this page starts it; a later
                    // one, after coming back here, leaves that timer running alone.
                    if (resendTimerStarted) return;
                    resendTimerStarted = true;
                    Device.StartTimer(TimeSpan.FromMinutes(3), () =>
                    {

                        // Each tick queues the resend work on a thread-pool task and returns at
                        // once, so the tick does not wait for uploads to finish.
                        System.Threading.Tasks.Task.Run(async () =>
                        {
                            bool photoSended = true;
                            // Each stored dossier is parsed in turn; if parsing fails the error is
                            // logged at INFO level and the rest of that dossier is skipped, but
                            // any part already added stays in the lists. Step 2 images are
                            // optional.
                            List<DossierTable> listFromDB = SqliteServices.GetInstance.GetDossierTriedToSend();
                            var listDossierContent = new List<DossierObj>();
                            var dossierImage = new List<DossierImage>();

                            foreach (var dossier in listFromDB)
                            {
                                try
                                {
                                    listDossierContent.Add(JsonConvert.DeserializeObject<DossierObj>(dossier.DossierContent));
                                    dossierImage.AddRange(JsonConvert.DeserializeObject<List<DossierImage>>(dossier.DossierImageDataEntryStep1));

                                    if (dossier?.DossierImageDataEntryStep2 != null)
                                        dossierImage.AddRange(JsonConvert.DeserializeObject<List<DossierImage>>(dossier.DossierImageDataEntryStep2));
                                }
                                catch (Exception)
                                {
                                    Log.AddErrorEntry("Errore nel prendere dossier e foto in locale", "ActiveUsers", false, "INFO"); //non è un errore ma si fa per sfruttare la chiamata ai vari servizi di invio errori
                                }
                            }

                            if (listDossierContent.Count > 0)
                            {
                                foreach (var item in listDossierContent)
                                {
                                    try
                                    {
                                        List<DossierImage> filesDossier = new List<DossierImage>();
                                        // Images belong to a dossier when their Name contains its
                                        // Guid, and they are uploaded in chunks of four; for
                                        // example, 10 images give chunks of 4, 4 and 2, so three
                                        // upload calls.
                                        filesDossier.AddRange(dossierImage.Where(x => x.Name.Contains(item.Guid)));

                                        List<List<DossierImage>> dossierFilesChunked = splitList(filesDossier, 4);
                                        foreach (List<DossierImage> chunkOfImages in dossierFilesChunked)
                                        {
                                            var sendDossierFiles = await ServiceManager.UploadDossierFilesAsync(Session.Token, item.Guid, chunkOfImages);
                                            // A failed chunk marks the dossier as not sent, but
                                            // the remaining chunks are still uploaded; the log for
                                            // a good chunk shows its size over the total, for
                                            // example 4/10.
                                            if (!sendDossierFiles.Success)
                                            {
                                                photoSended = false;
                                            }
                                            else
                                            {
                                                Log.AddErrorEntry($"Foto inviate da storico, numero: {chunkOfImages.Count}/{dossierFilesChunked.Sum(x => x.Count)} - result: {sendDossierFiles.Success}", "ActiveUsers", false, "INFO");
                                            }
                                        }

                                        // Dossier info is sent only when every chunk succeeded,
                                        // and only after the server accepts it is the local row
                                        // marked Close and saved again through InsertDossier.
                                        if (photoSended)
                                        {
                                            var results = await ServiceManager.UpdateDossierInfoAsync(Session.Token, item);

                                            if (results.Success)
                                            {
                                                DossierTable td = SqliteServices.GetInstance.GetDossier(item.CodeAndCarLicense);
                                                td.Status = "Close";
                                                SqliteServices.GetInstance.InsertDossier(td);
                                                Log.AddErrorEntry($"{item.Code} - dossier inviato con successo", "ActiveUsers", false, "INFO"); //non è un errore ma si fa per sfruttare la chiamata ai vari servizi di invio errori
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        Log.AddErrorEntry($"{item?.Code} - impossibile inviare dossier", "ActiveUsers", false, "INFO"); //non è un errore ma si fa per sfruttare la chiamata ai vari servizi di invio errori
                                    }
                                    // Reset for each dossier so one dossier's failed upload does
                                    // not stop the next from being sent.
                                    photoSended = true;
                                }
                            }
                        });

                        // True keeps the timer running for another three minutes; false, set by
                        // the logout stop message, ends it.
                        return repeat;
                    }
                    );
                });

                // Reached whatever the answer to the restore popup, so the dossier list is always
                // pushed after a valid selection.
                await Navigation.PushAsync(new Dossiers(), false);
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "ActiveUsers - OnAvantiClicked");
            }
        }

        /// <summary>
        /// Cuts the list into consecutive chunks of nSize in the original order, with a shorter
        /// last chunk; 10 images with nSize 4 give items 0-3, 4-7 and 8-9. An empty list gives no
        /// chunks, and an exception is logged and the chunks built so far are returned. The default
        /// is 30, and this page passes 4.
        /// </summary>
        public static List<List<DossierImage>> splitList(List<DossierImage> images, int nSize = 30)
        {
            var list = new List<List<DossierImage>>();

            try
            {
                for (int i = 0; i < images.Count; i += nSize)
                {
                    list.Add(images.GetRange(i, Math.Min(nSize, images.Count - i)));
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "ActiveUsers - splitList");
            }

            return list;
        }

        /// <summary>
        /// Conferma popup di ripristino di dossier
        /// </summary>
        private async void PopupBackup_PopupClicked(object sender, PopupClickEventArgs e)
        {
            try
            {
                if (e.Selected == PopupClickEventArgs.YesNo.No)
                {
                    return;
                }

                // The last dossier is read again from the database here, and its content becomes
                // Session.CurrentDossier before the target page is built.
                DossierTable restoredDossier = SqliteServices.GetInstance.GetLastDossier();
                Session.CurrentDossier = JsonConvert.DeserializeObject<DossierObj>(restoredDossier.DossierContent);

                Page pageDossier;
                // The stored Page name picks the page to reopen; any name not matched below falls
                // back to the Dossiers photo page.
                if (restoredDossier.Page.Equals("GpsLocatorTracking"))
                {
                    pageDossier = new GpsLocatorTracking(isFirstTrack: false);
                }
                else if (restoredDossier.Page.Equals("DataEntryStep1"))
                {
                    pageDossier = new DataEntryStep1();
                }
                else if (restoredDossier.Page.Equals("DataEntryStep2"))
                {
                    pageDossier = new DataEntryStep2();
                }
                else
                {
                    //Photo only
                    pageDossier = new Dossiers();
                }

                //Se è una dilazione servizio o trasporto con iniezione, e la pagina è la foto e l'invio dossier, allora vemgono aperte le pagine della localizzazione gps
                if (pageDossier is Dossiers)
                {
                    // The GPS check runs first; when it matches, the page is no longer Dossiers,
                    // so the photo check below is skipped. A dossier with both options therefore
                    // opens GpsLocatorTracking.
                    if (Session.CurrentDossier.RelatedOptions.Find(o => o.TypeName == "[GPS]") != null &&
                       Session.CurrentDossier.FeaturesRequested.Contains("TRK"))
                    {
                        pageDossier = new GpsLocatorTracking(isFirstTrack: false);
                    }
                }

                //Se è un trasporto con autoveicolo, e la pagina è la foto e l'invio dossier, allora viene aperta la pagina dei passaggi del form
                if (pageDossier is Dossiers)
                {
                    // A dossier still on the photo page that has the photo option and the FOTO
                    // feature goes back to the first data entry step instead.
                    if (Session.CurrentDossier.RelatedOptions.Find(o => o.TypeName == "[Foto-Dossier]") != null &&
                       Session.CurrentDossier.FeaturesRequested.Contains("FOTO"))
                    {
                        pageDossier = new DataEntryStep1();
                    }
                }

                Log.AddErrorEntry("Dossier ripristinato", "ActiveUsers", false, "INFO");
                await Navigation.PushAsync(pageDossier, false);
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "ActiveUsers - PopupBackup_PopupClicked");
            }
        }


        /// <summary>
        /// Disattivazione tasto indietro
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back press, so the page can only be left
            // through logout or the forward button.
            return true;
        }
    }
}
