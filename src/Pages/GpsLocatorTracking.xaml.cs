using System;
using Xamarin.Forms;

namespace MeltaNor.Pages {
    
    
    /// <summary>
    /// GpsLocatorTracking
    /// </summary>
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class GpsLocatorTracking : global::Xamarin.Forms.ContentPage {
        
        /// <summary>
        /// Set once a STARTED event has been stored, or from the start when the page resumes
        /// tracking. RUNNING and ARRIVED events are sent only while it is true.
        /// </summary>
        private bool alreadySendStartedEvent;
        
        /// <summary>
        /// Set after ARRIVED or CANCELLED is stored, so at most one closing event goes out.
        /// </summary>
        private bool alreadySendArrivedEvent;
        
        private MeltaNor.Model.PositionCustom lastPosition;
        
        /// <summary>
        /// Stays true until a STARTED event succeeds, so a failed STARTED is tried again on the
        /// next position.
        /// </summary>
        private bool firstTrack = true;
        
        private string transactionID = string.Empty;
        
        public GpsLocatorTracking(bool isFirstTrack=true) {
            try
            {
                this.InitializeComponent();
                this.firstTrack = isFirstTrack;
                // A resumed page (isFirstTrack false) never sends STARTED. It sends RUNNING from
                // its first position on.
                this.alreadySendStartedEvent = !this.firstTrack;
                global::Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
                this.imgLogo.Source = global::Xamarin.Forms.ImageSource.FromResource(("MeltaNor.Images.Logo_" + MeltaNor.Services.Session.LoggedUser.CultureSuffix + ".png"));
                this.versionLabel.Text = string.Format("v. {0}.{1}", MeltaNor.Services.Session.MAJOR_VERSION, MeltaNor.Services.Session.MINOR_VERSION);
                this.lbDossierCarlicense.Text = MeltaNor.Services.Session.CurrentDossier.CodeAndCarLicense;
                this.lbWarning.Text = "In questo dossier è previsto:";
                this.labelTracking.Text = "Tracking";
                this.imageTracking.Source = global::Xamarin.Forms.ImageSource.FromResource("MeltaNor.Images.tracking_waiting.png");
                this.labelInfoPhoto.Text = "Foto + informazioni rapporto";
                this.imageInfoPhoto.Source = global::Xamarin.Forms.ImageSource.FromResource("MeltaNor.Images.InfoPhoto.png");
                // Any value other than these three, null included, hides all three stacks.
                switch (MeltaNor.Services.Session.CurrentDossier.FeaturesRequested)
                {
                    case "TRK-FOTO":
                        this.stackWarning.IsVisible = true;
                        this.stackTracking.IsVisible = true;
                        this.stackInfoPhoto.IsVisible = true;
                        break;
                    case "FOTO":
                        this.stackWarning.IsVisible = true;
                        this.stackTracking.IsVisible = false;
                        this.stackInfoPhoto.IsVisible = true;
                        break;
                    case "TRK":
                        this.stackWarning.IsVisible = true;
                        this.stackTracking.IsVisible = true;
                        this.stackInfoPhoto.IsVisible = false;
                        break;
                    default:
                        this.stackWarning.IsVisible = false;
                        this.stackTracking.IsVisible = false;
                        this.stackInfoPhoto.IsVisible = false;
                        break;
                };
                // One id per page instance. Every event this page sends carries it, and a resumed
                // page gets a new one.
                this.transactionID = Guid.NewGuid().ToString();
                // Unsubscribed only on the paths that leave the page after a successful step.
                Xamarin.Essentials.Connectivity.ConnectivityChanged += this.OnConnectivityChanged;
                try
                {
                    // The dossier row is stored with Page "GpsLocatorTracking" and status Pending.
                    // If the insert fails, the error is logged and tracking still starts.
                    MeltaNor.Services.SqliteServices.GetInstance.InsertDossier(new MeltaNor.Services.DossierTable
                    {
                        CreatedOn = DateTime.Now,
                        Page = "GpsLocatorTracking",
                        Status = "Pending",
                        DossierCode = MeltaNor.Services.Session.CurrentDossier.CodeAndCarLicense,
                        DossierContent = Newtonsoft.Json.JsonConvert.SerializeObject(MeltaNor.Services.Session.CurrentDossier),
                        OwnerGuid = MeltaNor.Services.Session.LoggedUser.Guid,
                        RelatedMemberGuid = MeltaNor.Services.Session.CurrentRelatedMember.Guid.ToString()
                    });
                }
                catch (Exception ex)
                {
                    MeltaNor.Services.Log.AddErrorEntry(ex, "GpsLocatorTracking - GpsLocatorTracking Insert dossier");
                }
                // Sent before the subscription below, so a position relayed in between has no
                // subscriber and is lost.
                global::Xamarin.Forms.MessagingCenter.Send<object>(this, "GPS_LOCATION_START_REGISTRATION");
                global::Xamarin.Forms.MessagingCenter.Subscribe(this, "SEND_GPS_LOCATION_REGISTRATION", async delegate (object sender, MeltaNor.Model.PositionCustom args) {
                    // The handler touches controls, so it runs on the main thread.
                    await global::Xamarin.Forms.Device.InvokeOnMainThreadAsync(async delegate {
                        if (args == null)
                        {
                            return;
                        }
                        this.imgTrackingConnecting.IsVisible = true;
                        this.lastPosition = args;
                        this.arrivedButton.IsEnabled = true;
                        try
                        {
                            // If geocoding fails, only the connecting image is hidden. The
                            // position is still stored below. With no placemark, the address label
                            // keeps its previous text.
                            Xamarin.Essentials.Placemark placemark = System.Linq.Enumerable.FirstOrDefault<Xamarin.Essentials.Placemark>(
                                await Xamarin.Essentials.Geocoding.GetPlacemarksAsync(this.lastPosition.Latitude, this.lastPosition.Longitude)
                            );

                            if (placemark != null)
                            {
                                actualPositionLabel.Text = placemark.Thoroughfare + " - " + placemark.Locality + " (" + placemark.CountryCode + ")";
                            }
                        }
                        catch (System.Exception)
                        {
                            this.imgTrackingConnecting.IsVisible = false;
                        }
                        // This check comes before the STARTED branch. On the first fix,
                        // alreadySendStartedEvent is still false, so only STARTED goes out.
                        // RUNNING follows from the next fix on.
                        if (this.alreadySendStartedEvent)
                        {
                            await this.StorePosition(lastPosition, "RUNNING");
                        }
                        if (this.firstTrack)
                        {
                            // If STARTED fails, both flags stay unchanged, so the next fix tries
                            // STARTED again and sends no RUNNING.
                            if ((await this.StorePosition(lastPosition, "STARTED")).Success)
                            {
                                this.firstTrack = false;
                                this.alreadySendStartedEvent = true;
                            }
                        }
                        this.arrivedButton.IsEnabled = true;
                        this.imgTrackingConnecting.IsVisible = false;
                    });
                });
                // Runs on every appearance, not only the first.
                this.Appearing += GpsLocatorTracking_Appearing;
                this.BindingContext = MeltaNor.Services.Session.Translations;
                MeltaNor.Services.Log.AddErrorEntry("GPS tracking inizializzato", "GpsLocatorTracking", false, "INFO");
            }
            catch (Exception ex)
            {
                MeltaNor.Services.Log.AddErrorEntry(ex, "GpsLocatorTracking - GpsLocatorTracking");
            }
        }
        async void GpsLocatorTracking_Appearing(object sender, EventArgs e) {
            try
            {
                await MeltaNor.Services.ServiceManager.UpdateUserExtendedInfo(MeltaNor.Services.Session.Token);
                Xamarin.Forms.DependencyService.Get<IOrientationHandler>(Xamarin.Forms.DependencyFetchTarget.GlobalInstance).ForcePortrait();
            }
            catch (Exception ex)
            {
                MeltaNor.Services.Log.AddErrorEntry(ex, "GpsLocatorTracking - GpsLocatorTracking_Appearing");
            }
        }
        /// <summary>
        /// Any state other than Internet, ConstrainedInternet and Local included, shows the
        /// no-connection image.
        /// </summary>
        private void OnConnectivityChanged(object sender, Xamarin.Essentials.ConnectivityChangedEventArgs e)
        {
            try
            {
                if (Xamarin.Essentials.Connectivity.NetworkAccess != Xamarin.Essentials.NetworkAccess.Internet)
                {
                    global::Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                        this.imgNoConnection.IsVisible = true;
                    });
                }
                else
                {
                    global::Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                        this.imgNoConnection.IsVisible = false;
                    });
                }
            }
            catch (Exception ex)
            {
                MeltaNor.Services.Log.AddErrorEntry(ex, "GpsLocatorTracking - OnConnectivityChanged");
            }
        }

        async System.Threading.Tasks.Task<MeltaNor.Services.ServiceManager.WsResults> StorePosition(MeltaNor.Model.PositionCustom message, string eventType)
        {
            MeltaNor.Services.ServiceManager.WsResults res = new MeltaNor.Services.ServiceManager.WsResults();
            try
            {
                // With no position or no current dossier, an empty result is returned and the
                // service is not called.
                if (message == null || MeltaNor.Services.Session.CurrentDossier == null)
                {
                    return new MeltaNor.Services.ServiceManager.WsResults();
                }
                var obj = new MeltaNor.Model.GPSTrackingObj();
                obj.DossierId = MeltaNor.Services.Session.CurrentDossier.Id;
                // DriverCode is null when there is no related member.
                obj.DriverCode = MeltaNor.Services.Session.CurrentRelatedMember?.Name;
                obj.EventType = eventType;
                obj.Latitude = message.Latitude;
                obj.Longitude = message.Longitude;
                obj.MissionCode = MeltaNor.Services.Session.CurrentDossier.Code;
                obj.TransactionId = this.transactionID;
                // If the call throws, the error is logged and the empty result created above is
                // returned.
                res = await MeltaNor.Services.ServiceManager.LogGPSTrackingAsync(MeltaNor.Services.Session.Token, obj);
            }
            catch (Exception ex)
            {
                MeltaNor.Services.Log.AddErrorEntry(ex, "GpsLocatorTracking - StorePosition");
            }
            return res;
        }

        async void OnArrivedClicked(object sender, EventArgs e)
        {
            var button = sender as Xamarin.Forms.Button;
            try
            {
                button.IsEnabled = false;
                // The confirmation popup opens only when online. Offline, the translated message
                // is shown, or the built-in text if there is none.
                if (Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet)
                {
                    PopupDialog popup = new PopupDialog("Attenzione!", "Confermi di essere arrivato sul luogo del soccorso?", string.Empty, true, true, "Si", "No", 75, 75, false);
					popup.PopupClicked += this.PopupConfirmedArrived_PopupClicked;
					await Rg.Plugins.Popup.Extensions.NavigationExtension.PushPopupAsync(this.Navigation, popup, false);
				}
                else
                {
                    string connectionErrorString = null != MeltaNor.Services.Session.Translations &&
                                              MeltaNor.Services.Session.Translations.Count > 0 &&
                                              MeltaNor.Services.Session.Translations.
                                                                                  ContainsKey
                                                                                  ("App_Connection_Problem") ?
                                               MeltaNor.Services.Session.Translations["App_Connection_Problem"]
                                               : "Verifica la tua connessione internet";

                    await this.DisplayAlert("Attenzione!", connectionErrorString, "Ok");
                }
            }
            catch (Exception ex)
            {
                MeltaNor.Services.Log.AddErrorEntry(ex, "GpsLocatorTracking - OnArrivedClicked");
            }
            finally
            {
                // The button is enabled again as soon as the popup has been pushed, not when it is
                // answered.
                button.IsEnabled = true;
            }
        }

        async void PopupConfirmedArrived_PopupClicked(object sender, PopupClickEventArgs e)
        {
            try
            {
                // Answering No does nothing, and tracking goes on.
                if (e.Selected == PopupClickEventArgs.YesNo.Yes)
                {
                    PopupDialog popup = new PopupDialog(MeltaNor.Services.Session.Translations["Moving_Dialog_arrived_title"], MeltaNor.Services.Session.Translations["Moving_Dialog_arrived_text"], string.Empty, true, true, MeltaNor.Services.Session.Translations["Button_yes"], MeltaNor.Services.Session.Translations["Button_no"], 75, 75, false);
                    popup.PopupClicked += this.PopupVehicleIsPresent_PopupClicked;
                    await Rg.Plugins.Popup.Extensions.NavigationExtension.PushPopupAsync(this.Navigation, popup, false);
                }
            }
            catch (Exception ex)
            {
                MeltaNor.Services.Log.AddErrorEntry(ex, "GpsLocatorTracking - PopupConfirmedArrived_PopupClicked");
                var errorString = MeltaNor.Services.Session.Translations != null && MeltaNor.Services.Session.Translations.ContainsKey("App_Connection_Problem") ? MeltaNor.Services.Session.Translations["App_Connection_Problem"] : @"Connection error: please try again.";
                await DisplayAlert("", errorString, "Ok");
            }
        }

        async void PopupVehicleIsPresent_PopupClicked(object sender, PopupClickEventArgs e)
        {
            try
            {
            	this.indicator.IsVisible = true;
                
                
                try {
                	// Yes sends ARRIVED and No sends CANCELLED. The result is not checked, and the
                	// stop message below follows either way.
                	await this.SetArrivedEvent(e.Selected == PopupClickEventArgs.YesNo.Yes ? "ARRIVED" : "CANCELLED");
                    // From here on no more positions arrive, even if the dossier update below
                    // fails and the page stays open.
                    MessagingCenter.Send<object>(this, "GPS_LOCATION_STOP_REGISTRATION");
                    MeltaNor.Services.Log.AddErrorEntry(String.Format("Tracking concluso, veicolo trovato: {0}", e.Selected), "GpsLocatorTracking", false, "INFO");
                    
                    //se ho trovato il veicolo
                    if (e.Selected == PopupClickEventArgs.YesNo.Yes)
                    {
                        // VehicleFounded is saved in the local row before any network call.
                        MeltaNor.Services.Session.CurrentDossier.VehicleFounded = true;
                        var dossier = MeltaNor.Services.SqliteServices.GetInstance.GetDossier(MeltaNor.Services.Session.CurrentDossier.CodeAndCarLicense);
                        dossier.DossierContent = Newtonsoft.Json.JsonConvert.SerializeObject(MeltaNor.Services.Session.CurrentDossier);
                        MeltaNor.Services.SqliteServices.GetInstance.InsertDossier(dossier);

                        var foto_dossier = Services.Session.CurrentDossier.RelatedOptions.Find(o => o.TypeName == "[Foto-Dossier]");
                        // Both "TRK-FOTO" and "FOTO" contain "FOTO". The dossier also needs a
                        // [Foto-Dossier] option.
                        if (foto_dossier != null && MeltaNor.Services.Session.CurrentDossier.FeaturesRequested.Contains("FOTO"))
                        {
                            // The update result is not checked. The flow moves to data entry
                            // either way.
                            await MeltaNor.Services.ServiceManager.UpdateDossierInfoAsync(Services.Session.Token, Services.Session.CurrentDossier);

                            MessagingCenter.Unsubscribe<object, MeltaNor.Model.PositionCustom>(this, "SEND_GPS_LOCATION_REGISTRATION");
                            Xamarin.Essentials.Connectivity.ConnectivityChanged -= this.OnConnectivityChanged;
                            // The row is read again and re-stored with Page "DataEntryStep1" as
                            // the next step.
                            dossier = MeltaNor.Services.SqliteServices.GetInstance.GetDossier(MeltaNor.Services.Session.CurrentDossier.CodeAndCarLicense);
                            dossier.Page = "DataEntryStep1";
                            MeltaNor.Services.SqliteServices.GetInstance.InsertDossier(dossier);
                            // Inserting before this page and then popping replaces this page in
                            // the stack, so going back does not return to it.
                            Navigation.InsertPageBefore(new DataEntryStep1(), this);
                            await Navigation.PopAsync();

                        }
                        else
                        {
                            //compilo e chiudo il dossier
                            MeltaNor.Services.Session.CurrentDossier.Status = "Closed";
                            dossier.DossierContent = Newtonsoft.Json.JsonConvert.SerializeObject(MeltaNor.Services.Session.CurrentDossier);
                            // TriedToSend is stored before the update, so a failed send still
                            // leaves a closed row marked as tried.
                            dossier.TriedToSend = true;
                            MeltaNor.Services.SqliteServices.GetInstance.InsertDossier(dossier);

                            var operationResult = await MeltaNor.Services.ServiceManager.UpdateDossierInfoAsync(Services.Session.Token, Services.Session.CurrentDossier);
                            if (operationResult.Success)
                            {
                                // The row status becomes "Close" only after the server accepts the
                                // update. The dossier content carries "Closed".
                                dossier.Status = "Close";
                                MeltaNor.Services.SqliteServices.GetInstance.InsertDossier(dossier);
                                MessagingCenter.Unsubscribe<object, MeltaNor.Model.PositionCustom>(this, "SEND_GPS_LOCATION_REGISTRATION");
                                Xamarin.Essentials.Connectivity.ConnectivityChanged -= this.OnConnectivityChanged;
                                Navigation.InsertPageBefore(new Dossiers(), this);
                                MeltaNor.Services.Log.AddErrorEntry("Dossier chiuso (TRK) - FeaturesRequested: " + MeltaNor.Services.Session.CurrentDossier.FeaturesRequested, "GpsLocatorTracking", false, "INFO");
                                // The current dossier is removed only after the log line above has
                                // read it.
                                MeltaNor.Services.Session.RemoveCurrentDossier();

                                await Navigation.PopAsync();
                            }
                            else
                            {
                                // The page stays open after a failed update. A new Arrived press
                                // sends no second closing event once one has succeeded.
                                this.arrivedButton.IsEnabled = true;
                                Xamarin.Forms.DependencyService.Get<IGetToast>(Xamarin.Forms.DependencyFetchTarget.GlobalInstance).GetToast("Errore, riprova", "");
                            }
                        }
                    }
                    else
					{
                    
                       //compilo e chiudo il dossier per veicolo non trovato
						MeltaNor.Services.Session.CurrentDossier.Status = "Closed";
                        // The dossier is closed locally as Closed, with VehicleFounded false,
                        // before the server is told.
                        MeltaNor.Services.Session.CurrentDossier.VehicleFounded = false;
                        var dossier = MeltaNor.Services.SqliteServices.GetInstance.GetDossier(MeltaNor.Services.Session.CurrentDossier.CodeAndCarLicense);
                        dossier.DossierContent = Newtonsoft.Json.JsonConvert.SerializeObject(MeltaNor.Services.Session.CurrentDossier);
                        dossier.TriedToSend = true;
                        MeltaNor.Services.SqliteServices.GetInstance.InsertDossier(dossier);

                        var operationResult2 = await MeltaNor.Services.ServiceManager.UpdateDossierInfoAsync(Services.Session.Token, Services.Session.CurrentDossier);
                        if (operationResult2.Success)
                        {
                            dossier.Status = "Close";
                            MeltaNor.Services.SqliteServices.GetInstance.InsertDossier(dossier);
                            MessagingCenter.Unsubscribe<object, MeltaNor.Model.PositionCustom>(this, "SEND_GPS_LOCATION_REGISTRATION");
                            Xamarin.Essentials.Connectivity.ConnectivityChanged -= this.OnConnectivityChanged;
                            Navigation.InsertPageBefore(new Dossiers(), this);
                            MeltaNor.Services.Log.AddErrorEntry("Dossier chiuso per veicolo non trovato", "GpsLocatorTracking", false, "INFO");
                            MeltaNor.Services.Session.RemoveCurrentDossier();
                            
                            await Navigation.PopAsync();
                        }
                        else
                        {
                            this.arrivedButton.IsEnabled = true;
                            Xamarin.Forms.DependencyService.Get<IGetToast>(Xamarin.Forms.DependencyFetchTarget.GlobalInstance).GetToast("Errore, riprova", "");
                        }
					}
				}
				catch (Exception ex)
                {
                    MeltaNor.Services.Log.AddErrorEntry(ex, "GpsLocatorTracking - PopupVehicleIsPresent_PopupClicked");
                    var errorString = MeltaNor.Services.Session.Translations != null && MeltaNor.Services.Session.Translations.ContainsKey("App_Connection_Problem") ? MeltaNor.Services.Session.Translations["App_Connection_Problem"] : @"Connection error: please try again.";
                    await DisplayAlert("", errorString, "Ok");
                }
            }
            finally
            {
            	this.indicator.IsVisible = false;
            }
        }

        async System.Threading.Tasks.Task<MeltaNor.Services.ServiceManager.WsResults> SetArrivedEvent (string eventType) {
            try
            {
                // The event is sent only once, only after STARTED, and only when a position is
                // known. Otherwise an empty result is returned.
                if (this.alreadySendArrivedEvent || !this.alreadySendStartedEvent || this.lastPosition == null)
                {
                    return new MeltaNor.Services.ServiceManager.WsResults();
                }
                var result = await this.StorePosition(this.lastPosition, eventType);
                if (result.Success)
                {
                    this.alreadySendArrivedEvent = true;
                    return result;
                }
            }
            catch (Exception ex)
            {
                MeltaNor.Services.Log.AddErrorEntry(ex, "GpsLocatorTracking - SetArrivedEvent");
            }
            return new MeltaNor.Services.ServiceManager.WsResults();
        }
        
        protected override bool OnBackButtonPressed()
        {
            // Returning true swallows the hardware back button, so this page can be left only
            // through the flows above.
            return true;
        }
    }
}
