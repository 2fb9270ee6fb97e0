/*
 * Guides the user through four photos of a car (left, front, right and rear), then shows them in a
 * preview carousel where the user can continue, retake them or cancel the dossier. Progress is
 * held in _stepScattaFoto, which runs from 1 to 5 as photos are taken. The photos live in
 * Session.DossierFilesStep1, and each new photo also writes the whole list as JSON into the local
 * SQLite dossier row, so Backup can rebuild the step from the saved count when the page is created
 * again. Each tap goes through DoTakePictureStep to takePhoto, which advances the step, and after
 * the fourth photo plate recognition may mark the plate as matching. Avanti opens a plate check
 * that can rewrite the dossier's plate and then moves to the cached step-two page, while Annulla
 * resets the dossier on the server and returns to the dossier list.
 */
using MeltaNor.Helpers;
using MeltaNor.Model;
using MeltaNor.Services;
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MeltaNor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DataEntryStep1 : ContentPage
    {
        /// <summary>
        /// Another step-two page. ValidateDataEntry relabels the Avanti button with the send text
        /// whenever this is set, and the constructor restores saved photos only while it is unset.
        /// </summary>
        public DataEntryStep2 D2 { get; set; }
        /// <summary>
        /// Index into Session.DossierFilesStep1 of the photo shown in the preview. The carousel
        /// handlers move it and UndoTakePictures sets it back to 0.
        /// </summary>
        int countCarousel = 0;

        // Step Foto 1 :Left = 1, 2:Front = 2, 3:Right = 3, 4:Rear = 4, 5:Completed
        int _stepScattaFoto = 1;
        /// <summary>
        /// Set once the plate is taken as matching the dossier, either by RilevaTarga on an exact
        /// match or by Page_ValueChanged after the plate check. While it is set, the last photo
        /// skips plate recognition.
        /// </summary>
        bool _targaValida;

        public DataEntryStep1()
        {
            try
            {
                // Inizialize view
                InitializeComponent();
                // Hides the navigation bar, which together with the overridden back button keeps
                // the user on the page's own buttons.
                NavigationPage.SetHasNavigationBar(this, false);

                // CarPreview
                arrowLeft.Source = ImageSource.FromResource("MeltaNor.Images.arrow_left.png");
                arrowRight.Source = ImageSource.FromResource("MeltaNor.Images.arrow_right.png");
                // The left outline is shown first because shooting starts with the left side.
                carShapeImage.Source = ImageSource.FromResource("MeltaNor.Images.car_sx.png");

                // Photo ProgressBar
                ScattaFotoProgress.Progress = 0;

                // CarPreview Responsive Height Balancer
                mainGrid.HeightRequest = Session.ScreenHeight - (Padding.Bottom + Padding.Top);
                // Sizes the grid to the screen minus the page padding on each axis. For example, a
                // screen height of 800 with 20 top and 20 bottom padding gives 760.
                mainGrid.WidthRequest = Session.ScreenWidth - (Padding.Left + Padding.Right);

                // Scatta Foto Label
                if (Session.Translations.ContainsKey("Dossier_Entry1_Photo1"))
                {
                    scattaFotoLabel.Text = Session.Translations["Dossier_Entry1_Photo1"];
                }
                else
                {
                    // Without the translation the prompt is hidden rather than shown empty.
                    scattaFotoLabel.IsVisible = false;
                }
                // Starts with an empty list so takePhoto has a list to add to even when Backup
                // finds nothing saved or fails.
                Session.DossierFilesStep1 = new List<DossierImage>();

                // Restores saved photos and the matching step from the local dossier row.
                if (D2 == null)
                {
                    Backup();
                }

                // Appearing fires each time the page comes back into view, such as after returning
                // from the plate check, so the button state and the landscape lock are applied
                // again.
                Appearing += DataEntryStep1_Appearing;

                // The XAML bindings read their texts from the translation dictionary.
                BindingContext = Session.Translations;

                Log.AddErrorEntry("Inizio scatto foto", "DataEntryStep1", false, "INFO");
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - DataEntryStep1");
            }
        }

        #region APPEARING

        private void DataEntryStep1_Appearing(object sender, EventArgs e)
        {
            try
            {
                // Recomputes the Avanti state from the current photo count.
                ValidateDataEntry();
                // The landscape lock comes from a platform implementation registered with
                // DependencyService.
                DependencyService.Get<IOrientationHandler>().ForceLandscape();
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - DataEntryStep1_Appearing");
            }
        }

        #endregion

        #region ON_APPEARING_METHOD

        // Restore Data After Donwload or Exit
        private void Backup()
        {
            // Reads the locally stored dossier for the current code and plate. When it holds saved
            // photos, they are turned back into the session list and the step. The switch then
            // puts the car outline, prompt and progress bar on the side still to be shot. Without
            // saved JSON the step keeps its current value, which is 1 on a new page.
            var dossierTable = new DossierTable();

            try
            {
                dossierTable = SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);
                if (!string.IsNullOrEmpty(dossierTable.DossierImageDataEntryStep1))
                {
                    Session.DossierFilesStep1 = JsonConvert.DeserializeObject<List<DossierImage>>(dossierTable.DossierImageDataEntryStep1);
                    // One saved photo per side, so the step resumes at count + 1. Four saved
                    // photos give 5, the completed state. More than four falls to default, which
                    // resets the saved and the loaded list.
                    _stepScattaFoto = Session.DossierFilesStep1.Count + 1;
                }

                // Progress is a quarter per saved photo. For example, two saved photos give step
                // 3, the right side, at 0.50.
                switch (_stepScattaFoto)
                {
                    case 1: // LEFT
                        carShapeImage.Source = ImageSource.FromResource("MeltaNor.Images.car_sx.png");
                        scattaFotoLabel.Text = Session.Translations["Dossier_Entry1_Photo1"];
                        ScattaFotoProgress.Progress = 0;
                        break;
                    case 2: // FRONT
                        carShapeImage.Source = ImageSource.FromResource("MeltaNor.Images.car_front.png");
                        scattaFotoLabel.Text = Session.Translations["Dossier_Entry1_Photo2"];
                        ScattaFotoProgress.Progress = 0.25;
                        break;
                    case 3: // RIGHT
                        carShapeImage.Source = ImageSource.FromResource("MeltaNor.Images.car_dx.png");
                        scattaFotoLabel.Text = Session.Translations["Dossier_Entry1_Photo3"];
                        ScattaFotoProgress.Progress = 0.50;
                        break;
                    case 4: // REAR
                        carShapeImage.Source = ImageSource.FromResource("MeltaNor.Images.car_rear.png");
                        scattaFotoLabel.Text = Session.Translations["Dossier_Entry1_Photo4"];
                        ScattaFotoProgress.Progress = 0.75;
                        break;
                    case 5: // COMPLETED
                        // Opens the preview on the photo at countCarousel, which starts at 0. The
                        // layout switches from outline to preview the same way DoTakePictureStep
                        // does after the fourth photo.
                        photos.Source = ImageSource.FromStream(() => Base64ToMS(Session.DossierFilesStep1[countCarousel].Content));
                        ScattaFotoProgress.Progress = 1;
                        arrowRight.IsVisible = true;
                        scattaFotoLabel.IsVisible = false;
                        carPreviewContent.IsVisible = true;
                        carShapeContent.IsVisible = false;
                        loadingPannel.IsVisible = false; loadingPannel.IsRunning = false;
                        progressBarContent.IsVisible = false;
                        riscattaFotoTextContent.IsVisible = true;

                        scattaFotoLabel.Text = Session.Translations["Dossier_Entry1_text4"];
                        // Enables Avanti now that four photos are loaded.
                        ValidateDataEntry();
                        break;
                    // Any count outside 0 to 4 photos is treated as unusable. The step restarts at
                    // 1 and the loaded list and the stored JSON are cleared, so the page and the
                    // next Backup start clean.
                    default:
                        _stepScattaFoto = 1;
                        Session.DossierFilesStep1 = new List<DossierImage>();
                        dossierTable.DossierImageDataEntryStep1 = string.Empty;
                        SqliteServices.GetInstance.InsertDossier(dossierTable);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - Backup");
            }
        }

        /// <summary>
        /// Sets Avanti to disabled in the danger colour first, and enables it in the primary colour
        /// only once at least four photos exist. A null list or 0 to 3 photos leave it disabled.
        /// </summary>
        private void ValidateDataEntry()
        {
            try
            {
                avantiButton.BackgroundColor = StyleHelper.btn_danger;
                avantiButton.IsEnabled = false;

                if (Session.DossierFilesStep1 == null || Session.DossierFilesStep1.Count < 4)
                    return;

                avantiButton.BackgroundColor = StyleHelper.btn_primary;
                avantiButton.IsEnabled = true;

                // With D2 set, the enabled button is relabelled with the send text.
                if (D2 != null)
                {
                    avantiButton.Text = Session.Translations["Dossier_Entry2_button_send"];
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - ValidateDataEntry");
            }
        }

        #endregion

        #region SCATTA_FOTO

        // Scatta Foto Step 1 TapGesture
        private async void OnImageTapped(object sender, EventArgs e)
        {
            // Each tap on the car outline shoots the photo for the current side.
            await DoTakePictureStep();
        }

        /// <summary>
        /// Shoots one side, then either prepares the prompt for the next side or, after the fourth
        /// photo, switches to the preview. takePhoto has already advanced _stepScattaFoto when it
        /// returns a stream, so everything after that call sees the next step. For example, after
        /// the left photo the step is 2, so the front outline and the Photo2 prompt are shown.
        /// </summary>
        private async System.Threading.Tasks.Task DoTakePictureStep()
        {
            try
            {
                // A new sequence from the left side starts with an empty list, so photos from an
                // earlier run are not kept.
                if (_stepScattaFoto == 1)
                {
                    Session.DossierFilesStep1 = new List<DossierImage>();
                }

                // The outline is hidden behind a spinner while the camera and saving run.
                carShapeContent.IsVisible = false;
                loadingPannel.IsVisible = true; loadingPannel.IsRunning = true;

                var suffix = "";

                // Picks the configuration key whose value names the side in the file name, and
                // shows the outline of the side being shot.
                switch (_stepScattaFoto)
                {
                    case 1:
                        suffix = "PHOTO_SUFFIX_LEFT";
                        carShapeImage.Source = ImageSource.FromResource("MeltaNor.Images.car_sx.png");
                        break;
                    case 2:
                        suffix = "PHOTO_SUFFIX_FRONT";
                        carShapeImage.Source = ImageSource.FromResource("MeltaNor.Images.car_front.png");
                        break;
                    case 3:
                        suffix = "PHOTO_SUFFIX_RIGHT";
                        carShapeImage.Source = ImageSource.FromResource("MeltaNor.Images.car_dx.png");
                        break;
                    case 4:
                        suffix = "PHOTO_SUFFIX_BACK";
                        carShapeImage.Source = ImageSource.FromResource("MeltaNor.Images.car_rear.png");
                        break;
                }

                // The file is named from the dossier Guid and the configured side text. The
                // progress passed is the share reached after this photo, e.g. step 3 gives 0.25 ×
                // 3 = 0.75.
                var photoStream = await takePhoto($"{Session.CurrentDossier.Guid}_{Session.ConfigurationSettings[suffix]}.jpg", 0.25 * _stepScattaFoto);

                // A null stream means no photo came back: the permission was refused, the camera
                // was cancelled or takePhoto caught an error.
                if (photoStream != null)
                {
                    // Runs on the already advanced step, so it shows the outline of the next side
                    // to shoot. At step 5 no case matches.
                    switch (_stepScattaFoto)
                    {
                        case 1:
                            suffix = "PHOTO_SUFFIX_LEFT";
                            carShapeImage.Source = ImageSource.FromResource("MeltaNor.Images.car_sx.png");
                            break;
                        case 2:
                            suffix = "PHOTO_SUFFIX_FRONT";
                            carShapeImage.Source = ImageSource.FromResource("MeltaNor.Images.car_front.png");
                            break;
                        case 3:
                            suffix = "PHOTO_SUFFIX_RIGHT";
                            carShapeImage.Source = ImageSource.FromResource("MeltaNor.Images.car_dx.png");
                            break;
                        case 4:
                            suffix = "PHOTO_SUFFIX_BACK";
                            carShapeImage.Source = ImageSource.FromResource("MeltaNor.Images.car_rear.png");
                            break;
                    }

                    // Steps 2 to 4 mean sides remain. The prompt is reset from the red error style
                    // and its text is looked up by step number, e.g. Dossier_Entry1_Photo3 for the
                    // right side.
                    if (_stepScattaFoto != 5)
                    {
                        carShapeContent.IsVisible = true;
                        loadingPannel.IsRunning = false; loadingPannel.IsVisible = false;

                        scattaFotoLabel.TextColor = Color.Default;
                        scattaFotoLabel.FontAttributes = FontAttributes.None;

                        if (Session.Translations.ContainsKey(string.Format("Dossier_Entry1_Photo{0}", _stepScattaFoto)))
                        {
                            scattaFotoLabel.Text = Session.Translations[string.Format("Dossier_Entry1_Photo{0}", _stepScattaFoto)];
                            scattaFotoLabel.IsVisible = true;
                        }
                        else
                        {
                            scattaFotoLabel.IsVisible = false;
                        }
                        return;
                    }

                    // Step 5 means all four photos exist, so the preview opens on the photo at
                    // countCarousel.
                    photos.Source = ImageSource.FromStream(() => Base64ToMS(Session.DossierFilesStep1[countCarousel].Content));
                    ScattaFotoProgress.Progress = 1;
                    // Moves past the completed value, so the step is 6 from here on.
                    _stepScattaFoto++;
                    // Plate recognition reads the fourth photo, the rear, unless the plate is
                    // already confirmed. It runs through Task.Run and is awaited, so the layout
                    // change below waits for it.
                    if (!_targaValida)
                    {
                        await System.Threading.Tasks.Task.Run(() => RilevaTarga(photoStream));
                    }
                    arrowRight.IsVisible = true;
                    scattaFotoLabel.IsVisible = false;
                    carPreviewContent.IsVisible = true;
                    carShapeContent.IsVisible = false;
                    loadingPannel.IsVisible = false; loadingPannel.IsRunning = false;
                    progressBarContent.IsVisible = false;
                    riscattaFotoTextContent.IsVisible = true;

                    scattaFotoLabel.Text = Session.Translations["Dossier_Entry1_text4"];
                    ValidateDataEntry();
                }
                else
                {
                    // The outline comes back with a bold red error prompt and a retry toast. The
                    // next tap shoots the side the current step points to.
                    carShapeContent.IsVisible = true;
                    loadingPannel.IsVisible = false; loadingPannel.IsRunning = false;
                    scattaFotoLabel.TextColor = Color.Red;
                    scattaFotoLabel.FontAttributes = FontAttributes.Bold;
                    scattaFotoLabel.Text = Session.Translations["Photo_Elaboration_Error"];
                    DependencyService.Get<IGetToast>().GetToast("Riprova", "");
                }
            }
            catch (Exception ex)
            {
                // Same error layout as the null-stream path, without the toast.
                carShapeContent.IsVisible = true;
                loadingPannel.IsVisible = false; loadingPannel.IsRunning = false;
                scattaFotoLabel.TextColor = Color.Red;
                scattaFotoLabel.FontAttributes = FontAttributes.Bold;
                scattaFotoLabel.Text = Session.Translations["Photo_Elaboration_Error"];
                Log.AddErrorEntry(ex, "DataEntryStep1 - DoTakePictureStep");
            }
        }

        /// <summary>
        /// Asks for camera permission when needed and shoots one photo with the configured folder,
        /// album and compression settings. It then appends the photo to the session list and saves
        /// the list and the dossier to the local row. Only after that does it set the progress and
        /// advance the step.
        /// </summary>
        private async System.Threading.Tasks.Task<Stream> takePhoto(string imageName, double progress)
        {
            try
            {
                // Only a refused request ends the method: the user is told, the app settings page
                // is opened and null is returned.
                if (await Permissions.CheckStatusAsync<Permissions.Camera>() != PermissionStatus.Granted)
                {
                    if (await Permissions.RequestAsync<Permissions.Camera>() != PermissionStatus.Granted)
                    {
                        await DisplayAlert("Attenzione", "Per scattare le foto devi consentire all'app di accedere alla fotocamera", "Ok");
                        Plugin.Permissions.CrossPermissions.Current.OpenAppSettings();
                        return null;
                    }
                }

                // The prompt shows the processing text while the camera is open.
                scattaFotoLabel.Text = Session.Translations["Elaboration_Progress"];

                var picture = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    Directory = Session.ConfigurationSettings["PHOTO_ALBUM_FOLDER"].ToString(),
                    PhotoSize = PhotoSize.Medium,
                    Name = imageName,
                    RotateImage = true,
                    DefaultCamera = CameraDevice.Rear,
                    SaveToAlbum = Convert.ToBoolean(Session.ConfigurationSettings["PHOTO_SAVE_TO_ALBUM"].ToString()),
                    CompressionQuality = int.Parse(Session.ConfigurationSettings["PHOTO_COMPRESSION_QUALITY"].ToString())
                });

                // A cancelled camera returns null, leaving the list, the row and the step
                // unchanged.
                if (picture == null) return null;

                var pictureBytes = PictureHelper.StreamToArray(picture.GetStream());

                // Content is Base64 that is then URL-encoded. Base64ToMS reverses the two in the
                // opposite order.
                Session.DossierFilesStep1.Add(new DossierImage { Content = System.Net.WebUtility.UrlEncode(Convert.ToBase64String(pictureBytes)), Name = imageName });

                // The local row is reread and overwritten with the page name, the full photo list
                // and the current dossier. This is why Backup after a restart resumes at count +
                // 1.
                var dossierDataEntry = SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);
                dossierDataEntry.Page = "DataEntryStep1";
                dossierDataEntry.DossierImageDataEntryStep1 = JsonConvert.SerializeObject(Session.DossierFilesStep1);
                dossierDataEntry.DossierContent = JsonConvert.SerializeObject(Session.CurrentDossier);
                SqliteServices.GetInstance.InsertDossier(dossierDataEntry);

                ScattaFotoProgress.Progress = progress;

                // picture is non-null past the earlier check, so the step always advances after a
                // saved photo.
                if (picture != null)
                    _stepScattaFoto++;

                return picture.GetStream();
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - takePhoto");
                return null;
            }
        }

        /// <summary>
        /// Sends the photo as Base64 to the plate recognition service and compares the result with
        /// the dossier plate.
        /// </summary>
        private async System.Threading.Tasks.Task RilevaTarga(Stream photoStream)
        {
            try
            {
                // Rewinds the stream so the image is read from its first byte.
                photoStream.Position = 0;
                var plate = await ServiceManager.RecognizeCarPlate(Convert.ToBase64String(PictureHelper.StreamToArray(photoStream)));

                // A reading of the same length as the dossier plate is kept as the session's
                // recognized plate even when its characters differ.
                if (plate.Length == Session.CurrentDossier.CarLicense.Length)
                {
                    Session.ALPRCarLicense = plate;
                }

                // Only an exact, case-sensitive match marks the plate valid and records it as
                // detected on the dossier. The dossier is then saved locally.
                if (Session.CurrentDossier.CarLicense != plate)
                    return;

                _targaValida = true;

                Session.CurrentDossier.CarLicenseDetected = plate;

                var dossierDataEntry2 = SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);
                dossierDataEntry2.DossierContent = JsonConvert.SerializeObject(Session.CurrentDossier);

                SqliteServices.GetInstance.InsertDossier(dossierDataEntry2);
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - RilevaTarga");
            }
        }

        #endregion

        #region CAROUSEL

        // Preview Carousel Left Tapped
        private void OnLeftCarouselTapped(object sender, EventArgs e)
        {
            try
            {
                // At index 0 the tap does nothing. Otherwise the previous photo is shown, and the
                // left arrow is hidden once the first photo is reached.
                if (countCarousel > 0)
                {
                    countCarousel--;
                    arrowRight.IsVisible = true;
                    arrowLeft.IsVisible = true;
                    photos.Source = ImageSource.FromStream(() => Base64ToMS(Session.DossierFilesStep1.ElementAt(countCarousel).Content));
                    if (countCarousel == 0)
                    {
                        arrowLeft.IsVisible = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - OnLeftCarouselTapped");
            }
        }

        // Preview Carousel Right Tapped
        private void OnRightCarouselTapped(object sender, EventArgs e)
        {
            try
            {
                // Stepping forward shows the next photo. The right arrow is hidden at index 3, the
                // fourth photo.
                if (countCarousel < Session.DossierFilesStep1.Count)
                {
                    countCarousel++;
                    arrowLeft.IsVisible = true;
                    arrowRight.IsVisible = true;
                    photos.Source = ImageSource.FromStream(() => Base64ToMS(Session.DossierFilesStep1.ElementAt(countCarousel).Content));
                    if (countCarousel == 3)
                    {
                        arrowRight.IsVisible = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - OnRightCarouselTapped");
            }
        }

        #endregion

        #region BUTTON_CLICK

        // Annulla_ButtonClicked
        private async void OnAnnullaClicked(object sender, EventArgs e)
        {
            try
            {
                // Asks for confirmation before the dossier is reset. The answer arrives in
                // PopupCancel_PopupClicked.
                var popup = new PopupDialog(Session.Translations["Moving_Dialog_title"], Session.Translations["Moving_Dialog_text"], Session.Translations["Moving_Dialog_text2"], true, true,
                    Session.Translations["Button_yes"], Session.Translations["Button_no"], 75, 75, false);
                popup.PopupClicked += PopupCancel_PopupClicked;
                await Navigation.PushPopupAsync(popup, false);
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - OnAnnullaClicked");
            }
        }

        // Popup Annulla Close
        private async void PopupCancel_PopupClicked(object sender, PopupClickEventArgs e)
        {
            try
            {
                // No leaves the page as it is.
                if (e.Selected == PopupClickEventArgs.YesNo.No) return;

                // Both buttons are disabled and the page is covered by a dark waiting overlay
                // while the server reset runs.
                avantiButton.IsEnabled = false;
                annullaButton.IsEnabled = false;
                layoutIndicatoLabel.BackgroundColor = Color.FromRgba(0, 0, 0, 0.7);
                mainContainer.IsVisible = false;
                layoutIndicator.IsVisible = true;

                if (Session.Translations.ContainsKey("App_Waiting_Message"))
                {
                    layoutIndicatoLabel.Text = Session.Translations["App_Waiting_Message"];
                }
                else
                {
                    // Without the waiting text the overlay stays hidden, while the main container
                    // stays hidden until the reset answers.
                    layoutIndicator.IsVisible = false;

                }

                // The dossier is reset on the server first. Local data is removed only after the
                // server reports success.
                var message = await ServiceManager.ResetDossierAsync(Session.Token, Session.CurrentDossier);

                if (message.Success)
                {
                    Log.AddErrorEntry("Dossier resettato (Cliccato Annulla)", "DataEntryStep1", false, "INFO");
                    var dossierTable = SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);
                    // Deletes the local row and clears the current dossier from the session.
                    SqliteServices.GetInstance.RemoveDossier(dossierTable);
                    Session.RemoveCurrentDossier();

                    mainContainer.IsVisible = true;
                    layoutIndicator.IsVisible = false;

                    // Inserting the dossier list below this page before popping makes the list,
                    // not the previous page, the one that appears.
                    Navigation.InsertPageBefore(new Dossiers(), this);
                    await Navigation.PopAsync();
                }
                else
                {
                    // The overlay is removed and Annulla is re-enabled. Avanti is left to
                    // ValidateDataEntry, so it returns only with four photos.
                    annullaButton.IsEnabled = true;
                    ValidateDataEntry();
                    mainContainer.IsVisible = true;
                    layoutIndicator.IsVisible = false;
                    DependencyService.Get<IGetToast>().GetToast("Errore, riprova", "");
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - PopupCancel_PopupClicked");
            }
        }

        // Avanti_ButtonClicked
        private async void OnAvantiClicked(object sender, EventArgs e)
        {
            try
            {
                // The plate check reports the entered plate through ValueChanged, which
                // Page_ValueChanged handles.
                var popup = new TargaCheck();
                popup.ValueChanged += Page_ValueChanged;
                await Navigation.PushModalAsync(popup);
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - OnAvantiClicked");
            }
        }

        // WarningPhoto Popup Close
        private async void WarningPhotoPopup_PopupClicked(object sender, PopupClickEventArgs e)
        {
            // Yes keeps the user on this page with Avanti enabled and Annulla disabled.
            if (e.Selected == PopupClickEventArgs.YesNo.Yes)
            {
                avantiButton.IsEnabled = true; annullaButton.IsEnabled = false;
                return;
            }


            // Any other answer sends the dossier info to the server. Only on success is the local
            // row marked Close and the dossier list shown; on failure the page is left as it is.
            var result = await ServiceManager.UpdateDossierInfoAsync(Session.Token, Session.CurrentDossier);

            if (result.Success)
            {
                var dossierdataentry2 = SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);

                dossierdataentry2.Status = "Close";

                SqliteServices.GetInstance.InsertDossier(dossierdataentry2);
                Log.AddErrorEntry($"Dossier chiuso senza foto - Options: {Session.CurrentDossier.DossierOptionsUserCompiled.Count}", "DataEntryStep2", false, "INFO");

                Navigation.InsertPageBefore(new Dossiers(), this);
                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Splits the images into consecutive chunks of at most nSize, keeping their order. For
        /// example, 65 images with the default 30 give chunks of 30, 30 and 5, and an empty list
        /// gives no chunks. On an exception, the chunks built so far are returned.
        /// </summary>
        public static List<List<DossierImage>> splitList(List<DossierImage> images, int nSize = 30)
        {
            var list = new List<List<DossierImage>>();

            try
            {
                for (var i = 0; i < images.Count; i += nSize)
                {
                    // The last chunk takes only what remains, e.g. 65 − 60 = 5.
                    list.Add(images.GetRange(i, Math.Min(nSize, images.Count - i)));
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - splitList");
            }

            return list;
        }

        // TargaCheck Popup Close
        private async void Page_ValueChanged(object sender, EventArgs e)
        {
            try
            {
                // The entered plate is upper-cased, then compared with the dossier plate ignoring
                // case under the current culture.
                string newTarga = ((TargaCheck)sender).Value.ToUpper();

                _targaValida = string.Equals(Session.CurrentDossier.CarLicense, newTarga, StringComparison.CurrentCultureIgnoreCase);

                // A different plate needs confirmation. Choosing No returns with the buttons and
                // the stored dossier untouched.
                if (!_targaValida)
                {
                    if (!(await DisplayAlert(Session.Translations["Dossier_Entry1_Dialog_carLicensePlate_modify_title"],
                    Session.Translations["Dossier_Entry1_Dialog_carLicensePlate_modify_text"],
                    Session.Translations["Button_yes"],
                    Session.Translations["Button_no"])))
                    {
                        return;
                    }
                }

                // Both buttons stay disabled through saving and navigation and are re-enabled only
                // if an exception occurs.
                avantiButton.IsEnabled = false;
                annullaButton.IsEnabled = false;

                var dossierDataEntry2 = SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);
                // The new plate goes into the session dossier before it is serialized, so the
                // stored content carries it.
                Session.CurrentDossier.CarLicense = newTarga;
                dossierDataEntry2.DossierContent = JsonConvert.SerializeObject(Session.CurrentDossier);


                // Writes a new row that copies each shown column of the old one, but takes its
                // code from CodeAndCarLicense as read after the plate was set.
                bool result = SqliteServices.GetInstance.InsertDossier(new DossierTable
                {
                    CreatedOn = dossierDataEntry2.CreatedOn,
                    DossierCode = Session.CurrentDossier.CodeAndCarLicense,
                    DossierContent = dossierDataEntry2.DossierContent,
                    OwnerGuid = dossierDataEntry2.OwnerGuid,
                    Page = dossierDataEntry2.Page,
                    RelatedMemberGuid = dossierDataEntry2.RelatedMemberGuid,
                    Status = dossierDataEntry2.Status,
                    DossierImageDataEntryStep1 = dossierDataEntry2.DossierImageDataEntryStep1,
                    DossierImageDataEntryStep2 = dossierDataEntry2.DossierImageDataEntryStep2,
                    PhotoCounterDataEntryStep2 = dossierDataEntry2.PhotoCounterDataEntryStep2,
                    TriedToSend = dossierDataEntry2.TriedToSend
                });

                // When the plate changed and the insert succeeded, the row fetched before the
                // change is removed.
                if (result && !_targaValida)
                {
                    SqliteServices.GetInstance.RemoveDossier(dossierDataEntry2);
                }

                // From here the plate counts as confirmed, whether it matched or the change was
                // accepted.
                _targaValida = true;

                // The step-two page is created once and reused from the session on every later
                // Avanti.
                if (Session.DataEntryStep2Cache == null)
                {
                    Session.DataEntryStep2Cache = new DataEntryStep2();
                }
                await Navigation.PushAsync(Session.DataEntryStep2Cache, false);
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - DataEntryStep1_Page_ValueChanged");
                avantiButton.IsEnabled = true;
                annullaButton.IsEnabled = true;
            }
        }

        // Riscatta_ButtonClicked
        private async void OnRiscattaClicked(object sender, EventArgs e)
        {
            try
            {
                // Asks whether to retake the photos. The answer goes to
                // PopupUndoPhoto_PopupClicked.
                var popup = new PopupDialog(
                    Session.Translations["Dossier_Entry1_Dialog_title"],
                    Session.Translations["Dossier_Entry1_Dialog_text"],
                    string.Empty,
                    true,
                    true,
                    Session.Translations["Button_yes"],
                    Session.Translations["Button_no"],
                    75, 75, false);
                popup.PopupClicked += PopupUndoPhoto_PopupClicked;
                await Navigation.PushPopupAsync(popup, false);
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - OnRiscattaClicked");
            }
        }

        // Popup Esci From Riscatta Foto
        private void PopupUndoPhoto_PopupClicked(object sender, PopupClickEventArgs e)
        {
            try
            {
                // Only Yes discards the photos.
                if (e.Selected != PopupClickEventArgs.YesNo.Yes) return;

                avantiButton.IsEnabled = false; annullaButton.IsEnabled = false;

                // Avanti stays disabled afterwards because the list is now empty, which
                // ValidateDataEntry at the end of UndoTakePictures confirms.
                UndoTakePictures();

                annullaButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - PopupUndoPhoto_PopupClicked");
            }
        }

        // Riprendi le foto
        private void UndoTakePictures()
        {
            try
            {
                // Clears the photos both in memory and in the stored row, so a later Backup finds
                // no JSON and starts at the left side.
                Session.DossierFilesStep1.Clear();
                var dossierDataEntry = SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);
                dossierDataEntry.DossierImageDataEntryStep1 = null;
                SqliteServices.GetInstance.InsertDossier(dossierDataEntry);
                // The carousel goes back to the first photo for the next sequence.
                countCarousel = 0;

                arrowLeft.IsVisible = false;
                arrowRight.IsVisible = false;
                carPreviewContent.IsVisible = false;
                carShapeContent.IsVisible = true;

                scattaFotoLabel.Text = Session.Translations["Dossier_Entry1_text1"];
                carShapeImage.Source = ImageSource.FromResource("MeltaNor.Images.car_sx.png");
                ScattaFotoProgress.Progress = 0;
                // Drops the plate recognized from the earlier rear photo.
                Session.ALPRCarLicense = string.Empty;

                _stepScattaFoto = 1;
                scattaFotoLabel.IsVisible = true;
                riscattaFotoTextContent.IsVisible = false;
                progressBarContent.IsVisible = true;

                // Recomputes Avanti from the now empty list, which leaves it disabled.
                ValidateDataEntry();
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - UndoTakePictures");
            }
        }

        #endregion

        #region UTILITY

        // Convert Base64 To MemoryStream
        private MemoryStream Base64ToMS(string base64)
        {
            // Returns null when decoding fails, after logging the error.
            MemoryStream ms = null;

            try
            {
                // Content is stored URL-encoded, so it is URL-decoded before the Base64 decode.
                ms = new MemoryStream(Convert.FromBase64String(System.Net.WebUtility.UrlDecode(base64)));
                ms.Position = 0;
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep1 - Base64ToMS");
            }

            return ms;
        }

        // Have Back Button Disabled
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the hardware back button does not
            // leave the page. Annulla and Avanti are the ways out.
            return true;
        }
        #endregion

    }
}
