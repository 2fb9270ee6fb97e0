/*
 * Builds and runs the second data-entry screen for the dossier held in Session.CurrentDossier. The
 * screen has five tabs: yes/no switches, numeric values, pick lists, photo buttons and notes. The
 * constructor creates the controls from the dossier's RelatedOptions and then calls Backup, which
 * puts back the values, photos and photo counters saved in the SQLite row keyed by
 * CodeAndCarLicense. Almost every edit writes Session.CurrentDossier back into that row as JSON
 * straight away, so an interrupted session can be restored. Forward validates the inputs and
 * confirms the required photos, then uploads all images in chunks of four before sending the
 * dossier info. Cancel resets the dossier on the server and deletes the local row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Polly;
using System.Windows.Input;
using MeltaNor.Helpers;
using MeltaNor.Model;
using MeltaNor.Services;
using Newtonsoft.Json;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MeltaNor.Pages
{
    /// <summary>
    ///     Pagina di compilazione dati dossier step 2
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DataEntryStep2 : ContentPage
    {
        /// <summary>
        /// Counts successful captures on this page instance. It goes up once per non-null result in
        /// ScattaFotoButtonOnClicked and is never reset here.
        /// </summary>
        private int _takenPhotoCount;

        private int _sendDossierAttempts;
        private readonly int _maxDossierAttempts = 10;
        private readonly int _sendDossierAttemptsDelay = 30;
        /// <summary>
        /// Becomes true only after UpdateDossierInfoAsync reports success in
        /// ImageWarningPopup_PopupClicked.
        /// </summary>
        private bool _sendDossierSucceeded;

        /// <summary>
        /// Maps a photo option Guid to the number of photos taken for it. The count becomes the
        /// index in multi-image file names and is stored as JSON in PhotoCounterDataEntryStep2.
        /// GetFotoOptions seeds each key with 0. A repeated Guid makes Add throw, and
        /// GetFotoOptions then stops early through its catch. Backup replaces the whole dictionary
        /// with the saved copy.
        /// </summary>
        private Dictionary<string, int> photoCounters = new Dictionary<string, int>();

        /// <summary>
        /// Every photo button created by GetFotoOptions. They are all disabled while a capture
        /// runs, and Backup finds them again by their Text.
        /// </summary>
        private List<Button> photoButtonList;

        /// <summary>
        /// Created in GetSiNoOptions, so that method must run before the other builders that add to
        /// the list; otherwise their Add calls fail on null. ValidateDataEntry,
        /// SaveDossierOptionsUserCompiledObj and Backup only see options that have an entry here.
        /// </summary>
        private List<DossierOptionUI> dossierOptionsControls;

        /// <summary>
        /// Groups one option with every control it might need. Each builder puts only some of these
        /// controls into its grid, and TypeName decides which ones start visible.
        /// </summary>
        private class DossierOptionUI
        {
            public OptionObj Option { get; private set; }

            public Label Caption { get; private set; }

            public Label DefaultCaption { get; private set; }

            public Switch Switch { get; private set; }

            public Entry Value { get; private set; }

            public Picker PickerValue { get; private set; }

            /// <summary>
            /// Creates all five controls for every option type, with visibility chosen by TypeName.
            /// It wires the switch so that each toggle is saved at once into the dossier row.
            /// </summary>
            public DossierOptionUI(OptionObj relatedOption)
            {
                try
                {
                    var frame = new Frame { BorderColor = Color.Transparent, HasShadow = false };
                    frame.Margin = new Thickness(5, 5, 5, 5);
                    frame.BackgroundColor = Color.Black;
                    frame.CornerRadius = 5;
                    frame.Padding = new Thickness(0, 0, 0, 0);
                    frame.HorizontalOptions = LayoutOptions.FillAndExpand;
                    frame.VerticalOptions = LayoutOptions.FillAndExpand;

                    Option = relatedOption;

                    Caption = new Label
                    {
                        Text = this.Option.Description,
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        VerticalOptions = LayoutOptions.Center,
                        VerticalTextAlignment = TextAlignment.Center
                    };

                    // Shows the yes/no state text next to the switch, starting at the "no"
                    // translation to match a switch that is off. It is visible only for the two
                    // switch-based types.
                    DefaultCaption = new Label
                    {
                        Text = Session.Translations["Button_no"],
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        VerticalOptions = LayoutOptions.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        IsVisible = this.Option.TypeName == "[Sì / No]" || this.Option.TypeName == "[Sì / No] + [Valore]"
                    };

                    Switch = new Switch
                    {
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center
                    };

                    // Starts hidden only for "[Sì / No] + [Valore]", where the Toggled handler
                    // shows it once the switch is on. The other types leave it visible, but only
                    // GetSiNoValoreOptions places it on screen.
                    Value = new Entry
                    {
                        IsVisible = this.Option.TypeName != "[Sì / No] + [Valore]",
                        Keyboard = Keyboard.Numeric,
                        HorizontalTextAlignment = TextAlignment.End,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        FontAttributes = FontAttributes.Bold,
                        Margin = new Thickness(1, 1, 1, 1)
                    };

                    // Visible only for pick-list options. Its Items are filled by
                    // GetElencoSelezioneOptions, and its title comes from the option Name rather
                    // than the Description.
                    PickerValue = new Picker
                    {
                        Title = relatedOption.Name,
                        IsVisible = this.Option.TypeName == "[Elenco di selezione]",
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand
                    };

                    // Runs on every toggle, including the one Backup causes when it restores a
                    // saved true value. It updates the state text, shows or hides the value input,
                    // and writes IsSelected into the compiled entry whose Option.Guid matches this
                    // option. It assumes such an entry exists in DossierOptionsUserCompiled.
                    Switch.Toggled += (sender, args) =>
                    {
                        DefaultCaption.Text = Switch.IsToggled ? Session.Translations["Button_yes"] : Session.Translations["Button_no"];

                        // Hides the entry when the switch goes off, but its text stays as typed
                        // and SaveDossierOptionsUserCompiledObj ignores it while the switch is
                        // off.
                        this.Value.IsVisible = Switch.IsToggled && this.Option.TypeName == "[Sì / No] + [Valore]";

                        // In GetSiNoValoreOptions the entry sits in valueContentView inside
                        // valueFrame, so Parent.Parent is that frame. Hiding the frame also hides
                        // its black border. For types where the entry is never placed, Parent is
                        // null and this step is skipped.
                        if (this.Value.Parent != null && this.Value.Parent.Parent != null)
                        {
                            (this.Value.Parent.Parent as View).IsVisible =
                                Switch.IsToggled && this.Option.TypeName == "[Sì / No] + [Valore]";
                        }


                        // Reads the stored row first so that only DossierContent is replaced and
                        // the other columns (Page, images, counters) are kept when InsertDossier
                        // saves it.
                        var item = SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);

                        Session.CurrentDossier.DossierOptionsUserCompiled.Where(x => x.Option.Guid == this.Option.Guid)
                            .FirstOrDefault().IsSelected = args.Value;
                        item.DossierContent = JsonConvert.SerializeObject(Session.CurrentDossier);
                        SqliteServices.GetInstance.InsertDossier(item);
                    };
                }
                catch (Exception e)
                {
                    // The handler is only attached if every earlier statement succeeded. A failure
                    // leaves the later properties null.
                    Log.AddErrorEntry(e, "DossierOptionUI - DossierOptionUI(OptionObj relatedOption)");
                }
            }
        }

        /// <summary>
        ///     Costruttore
        /// </summary>
        public DataEntryStep2()
        {
            // The order matters: InitializeComponent must come before any named XAML element is
            // used, the controls must exist before Backup fills them, and the yes/no tab is the
            // one selected at start.
            try
            {
                NavigationPage.SetHasNavigationBar(this, false);

                InitializeComponent();

                // The platform-specific service locks the screen to landscape.
                // DataEntryStep2_Appearing repeats this each time the page appears.
                DependencyService.Get<IOrientationHandler>().ForceLandscape();
                this.SetUpIcons();
                this.SetupTabPageGestures();
                this.BoolOptionsImageContainer.BackgroundColor = StyleHelper.backgroud_valid;
                this.BoolOptionsImage.Source = ImageSource.FromResource("MeltaNor.Images.check_white.png");
                this.BoolOptionsScrollView.IsVisible = true;

                // Builds all option controls and photo buttons. Backup below relies on
                // dossierOptionsControls and photoButtonList being filled.
                this.GetDataEntryOptions();

                //Gestione dossier
                DossierTable item = SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);
                // Records this page as the row's current page and saves it before Backup reads the
                // row again.
                item.Page = "DataEntryStep2";
                SqliteServices.GetInstance.InsertDossier(item);

                // Restores images, photo counters, notes and control values from the row.
                // Restoring switches and pickers fires their change handlers, which write the row
                // again.
                this.Backup();
                Appearing += DataEntryStep2_Appearing;
                // The XAML bindings resolve against the translation dictionary.
                BindingContext = Session.Translations;
                // Sizes the root layout to the screen minus the page padding. For example, a
                // screen height of 800 with a top and bottom padding of 10 gives a height request
                // of 780.
                MainRelative.HeightRequest = Session.ScreenHeight - (Padding.Bottom + Padding.Top);
                MainRelative.WidthRequest = Session.ScreenWidth - (Padding.Left + Padding.Right);

                // Log.AddErrorEntry with level "INFO" is used here as a plain informational log
                // line.
                Log.AddErrorEntry("Inizio reportino", "DataEntryStep2", false, "INFO");
            }
            catch (Exception e)
            {
                Log.AddErrorEntry(e, "DataEntryStep2 - DataEntryStep2");
            }
        }

        /// <summary>
        ///     Gestione eventi pulsanti post visualizzazione a schermo della pagina
        /// </summary>
        private void DataEntryStep2_Appearing(object sender, EventArgs e)
        {
            // Re-enables the forward and cancel buttons each time the page appears, since the
            // photo and send flows disable them, and locks the screen to landscape again.
            try
            {
                avantiButton.IsEnabled = true;
                annullaButton.IsEnabled = true;

                DependencyService.Get<IOrientationHandler>().ForceLandscape();
            }
            catch (Exception exception)
            {
                Log.AddErrorEntry(exception, "DataEntryStep2 - DataEntryStep2_Appearing");
            }
        }

        /// <summary>
        ///     Gestione gesture per effettuare il cambio di css di stile tra le pagine
        /// </summary>
        private void SetupTabPageGestures()
        {
            // Each tap handler first resets all five tabs through SetUpIcons and then selects its
            // own, so exactly one scroll view is visible after any tap. The yes/no recognizer is
            // attached to its container, while the other four are attached to the images, so the
            // tappable areas differ.
            try
            {
                var boolIconGesture = new TapGestureRecognizer();
                boolIconGesture.Tapped += (s, e) =>
                {
                    this.SetUpIcons();
                    this.BoolOptionsImageContainer.BackgroundColor = StyleHelper.backgroud_valid;
                    this.BoolOptionsImage.Source = ImageSource.FromResource("MeltaNor.Images.check_white.png");
                    this.BoolOptionsScrollView.IsVisible = true;
                };

                var photoIconGesture = new TapGestureRecognizer();
                photoIconGesture.Tapped += (s, e) =>
                {
                    this.SetUpIcons();
                    this.PicturesOptionsImageContainer.BackgroundColor = StyleHelper.backgroud_valid;
                    this.PicturesOptionsImage.Source = ImageSource.FromResource("MeltaNor.Images.camera_white.png");
                    this.PicturesOptionsScrollView.IsVisible = true;
                };

                var listDataIconGesture = new TapGestureRecognizer();
                listDataIconGesture.Tapped += (s, e) =>
                {
                    this.SetUpIcons();
                    this.ListDataImageContainer.BackgroundColor = StyleHelper.backgroud_valid;
                    this.ListDataImage.Source = ImageSource.FromResource("MeltaNor.Images.settings_white.png");
                    this.ListDataScrollView.IsVisible = true;
                };

                var infoValueIconGesture = new TapGestureRecognizer();
                infoValueIconGesture.Tapped += (s, e) =>
                {
                    this.SetUpIcons();
                    this.BoolAndValueImageContainer.BackgroundColor = StyleHelper.backgroud_valid;
                    this.BoolAndValueImage.Source = ImageSource.FromResource("MeltaNor.Images.info_white.png");
                    this.BoolAndValueScrollView.IsVisible = true;
                };

                var noteIconGesture = new TapGestureRecognizer();
                noteIconGesture.Tapped += (s, e) =>
                {
                    this.SetUpIcons();
                    this.NotesImageContainer.BackgroundColor = StyleHelper.backgroud_valid;
                    this.NotesImage.Source = ImageSource.FromResource("MeltaNor.Images.notes_white.png");
                    this.NoteScrollView.IsVisible = true;
                };

                //Registriamo il comando Tap per ogni immagine
                this.BoolOptionsImageContainer.GestureRecognizers.Add(boolIconGesture);
                this.PicturesOptionsImage.GestureRecognizers.Add(photoIconGesture);
                this.ListDataImage.GestureRecognizers.Add(listDataIconGesture);
                this.BoolAndValueImage.GestureRecognizers.Add(infoValueIconGesture);
                this.NotesImage.GestureRecognizers.Add(noteIconGesture);
            }
            catch (Exception e)
            {
                Log.AddErrorEntry(e, "DataEntryStep2 - SetupTabPageGestures");
            }
        }

        /// <summary>
        ///     Gestione cambio icona alla selezione di un oggetto
        /// </summary>
        private void SetUpIcons()
        {
            // Puts every tab into the unselected state: plain icons, the invalid background and
            // all five scroll views hidden. Callers must then select one tab, or the content area
            // stays empty.
            try
            {
                this.BoolOptionsImage.Source = ImageSource.FromResource("MeltaNor.Images.check.png");
                this.PicturesOptionsImage.Source = ImageSource.FromResource("MeltaNor.Images.camera.png");
                this.BoolAndValueImage.Source = ImageSource.FromResource("MeltaNor.Images.info.png");
                this.ListDataImage.Source = ImageSource.FromResource("MeltaNor.Images.settings.png");
                this.NotesImage.Source = ImageSource.FromResource("MeltaNor.Images.notes.png");

                this.NotesImageContainer.BackgroundColor = StyleHelper.backgroud_invalid;
                this.BoolOptionsImageContainer.BackgroundColor = StyleHelper.backgroud_invalid;
                this.PicturesOptionsImageContainer.BackgroundColor = StyleHelper.backgroud_invalid;
                this.BoolAndValueImageContainer.BackgroundColor = StyleHelper.backgroud_invalid;
                this.ListDataImageContainer.BackgroundColor = StyleHelper.backgroud_invalid;

                this.PicturesOptionsScrollView.IsVisible = false;
                this.BoolOptionsScrollView.IsVisible = false;
                this.BoolAndValueScrollView.IsVisible = false;
                this.ListDataScrollView.IsVisible = false;
                this.NoteScrollView.IsVisible = false;
            }
            catch (Exception e)
            {
                Log.AddErrorEntry(e, "DataEntryStep2 - SetUpIcons");
            }
        }

        /// <summary>
        ///     Recupera le varie option UI per il Dossier
        /// </summary>
        private void GetDataEntryOptions()
        {
            try
            {
                // RelatedOptions may be null here. Each builder's Where call then throws on the
                // null source and logs the error in its own catch, so no controls are created.
                IEnumerable<OptionObj> dataEntryOptions = Session.CurrentDossier?.RelatedOptions;
                // Must run first because it creates dossierOptionsControls, which the next two
                // builders append to.
                this.GetSiNoOptions(dataEntryOptions);
                this.GetSiNoValoreOptions(dataEntryOptions);
                this.GetFotoOptions(dataEntryOptions);
                this.GetElencoSelezioneOptions(dataEntryOptions);
            }
            catch (Exception e)
            {
                Log.AddErrorEntry(e, "DataEntryStep2 - GetDataEntryOptions");
            }
        }

        /// <summary>
        ///     Crea le option di tipo scelta bool (Sì/No) e le aggiunge alla pagina
        /// </summary>
        /// <param name="dataEntryOptions"></param>
        private void GetSiNoOptions(IEnumerable<OptionObj> dataEntryOptions)
        {
            try
            {
                // Advances only for options that are actually added, so the grid rows stay
                // contiguous when options with no description are skipped.
                var row = 0;

                // Replaces any earlier list, so calling the builders a second time would drop the
                // controls already registered.
                this.dossierOptionsControls = new List<DossierOptionUI>();

                //Estraggo tutte le option di tipo scelta booleana (Si/No)
                var options = dataEntryOptions.Where(opt => opt.TypeName == "[Sì / No]");

                //Se esistono opzioni bool le aggiungo alla pagina
                this.BoolOptionsImageContainer.IsVisible = options.Any();
                // An option with an empty Description gets no control. It is therefore never
                // validated, saved or restored by the list-based methods.
                foreach (var relatedOption in options)
                {
                    if (!string.IsNullOrEmpty(relatedOption.Description))
                    {
                        // Adds one grid row per kept option, holding three columns: description in
                        // 0, yes/no state text in 1 and the switch in 2.
                        this.BoolItemGrid.RowDefinitions.Add(new RowDefinition());

                        var optionControl = new DossierOptionUI(relatedOption);
                        this.dossierOptionsControls.Add(optionControl);

                        var captionContentView = new ContentView()
                        {
                            Padding = new Thickness(5, 20, 5, 20),
                            Content = optionControl.Caption
                        };

                        var stateContentView = new ContentView()
                        {
                            Padding = new Thickness(5, 20, 5, 20),
                            Content = optionControl.DefaultCaption
                        };

                        var switchContentView = new ContentView()
                        {
                            Padding = 20,
                            Content = optionControl.Switch
                        };

                        // iOS uses a 5-unit padding and fill-and-expand for the text cells instead
                        // of the 20-unit vertical padding used elsewhere.
                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            captionContentView.Padding = new Thickness(5, 5, 5, 5);
                            captionContentView.HorizontalOptions = LayoutOptions.FillAndExpand;
                            stateContentView.Padding = new Thickness(5, 5, 5, 5);
                            stateContentView.HorizontalOptions = LayoutOptions.FillAndExpand;
                        }

                        this.BoolItemGrid.Children.Add(captionContentView, 0, row);
                        this.BoolItemGrid.Children.Add(stateContentView, 1, row);
                        this.BoolItemGrid.Children.Add(switchContentView, 2, row);

                        row++;
                    }
                }
            }
            catch (Exception e)
            {
                Log.AddErrorEntry(e, "DataEntryStep2 - GetSiNoOptions");
            }
        }

        /// <summary>
        ///     Crea le option di tipo scelta bool + valore numerico (Sì/No) e le aggiunge alla pagina
        /// </summary>
        /// <param name="dataEntryOptions"></param>
        private void GetSiNoValoreOptions(IEnumerable<OptionObj> dataEntryOptions)
        {
            try
            {
                // This grid keeps its own row counter, starting again at 0 independently of the
                // yes/no grid.
                var row = 0;

                //Estraggo tutte le option di tipo scelta booleana (Si/No) e tipo so/no + valore
                var options = dataEntryOptions.Where(opt =>
                    opt.TypeName == "[Sì / No] + [Valore]" || opt.TypeName == "[Valore]");

                //Se esistono opzioni bool le aggiungo alla pagina
                this.BoolAndValueImageContainer.IsVisible = options.Any();

                foreach (var relatedOption in options)
                {
                    if (!string.IsNullOrEmpty(relatedOption.Description))
                    {
                        // The same right margin is set again on each pass, so it only matters once
                        // at least one option is added.
                        this.BoolAndValueItemGrid.RowDefinitions.Add(new RowDefinition());
                        this.BoolAndValueItemGrid.Margin = new Thickness(0, 0, 5, 0);
                        var optionControl = new DossierOptionUI(relatedOption);

                        this.dossierOptionsControls.Add(optionControl);

                        // Keeps the value to at most two characters by dropping the last
                        // character, then saves the text into the matching compiled entry and the
                        // row. Setting entry.Text fires this handler again, so a pasted "1234"
                        // becomes "123", then "12", and the nested call saves "12". Exceptions
                        // here are swallowed without logging.
                        optionControl.Value.TextChanged += (sender, e) =>
                        {
                            try
                            {
                                Entry entry = sender as Entry;

                                string text = entry.Text;
                                if (text.Length > 2)
                                {
                                    text = text.Remove(text.Length - 1);
                                    entry.Text = text;
                                }

                                DossierTable item =
                                    SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);

                                Session.CurrentDossier.DossierOptionsUserCompiled.Where(x =>
                                    x.Option.Guid == optionControl.Option.Guid).FirstOrDefault().ValueSelected = entry.Text;
                                item.DossierContent = JsonConvert.SerializeObject(Session.CurrentDossier);
                                SqliteServices.GetInstance.InsertDossier(item);
                            }
                            catch (Exception)
                            {
                            }
                        };

                        // Hidden at first. A "[Valore]" option shows it right below, while a
                        // switch+value option shows it only through the Toggled handler walking
                        // Parent.Parent.
                        var valueFrame = new Frame
                        {
                            BorderColor = Color.Transparent,
                            HasShadow = false,
                            Margin = new Thickness(5, 5, 5, 5),
                            IsVisible = false,
                            BackgroundColor = Color.Black,
                            CornerRadius = 5,
                            Padding = new Thickness(0, 0, 0, 0),
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand
                        };

                        var captionContentView = new ContentView()
                        {
                            Padding = new Thickness(5, 20, 5, 20),
                            Content = optionControl.Caption,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            VerticalOptions = LayoutOptions.CenterAndExpand
                        };

                        // DefaultCaption is hidden for "[Valore]", so column 1 of that row is
                        // visually empty.
                        var stateContentView = new ContentView()
                        {
                            Padding = new Thickness(5, 20, 5, 20),
                            Content = optionControl.DefaultCaption,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            VerticalOptions = LayoutOptions.CenterAndExpand
                        };

                        var valueContentView = new ContentView()
                        {
                            Padding = new Thickness(0, 0, 0, 0),
                            Margin = new Thickness(1, 1, 1, 1),
                            Content = optionControl.Value,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand
                        };

                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            captionContentView.Padding = new Thickness(2, 2, 2, 2);
                            captionContentView.HorizontalOptions = LayoutOptions.FillAndExpand;
                        }

                        // A plain value option has no switch, so its input is shown at once.
                        if (relatedOption.TypeName == "[Valore]")
                        {
                            valueFrame.IsVisible = true;
                        }

                        valueFrame.Content = valueContentView;

                        // Columns: description in 0, state text in 1, switch in 2 (added only for
                        // the switch+value type) and the value frame in 3.
                        this.BoolAndValueItemGrid.Children.Add(captionContentView, 0, row);
                        this.BoolAndValueItemGrid.Children.Add(stateContentView, 1, row);
                        this.BoolAndValueItemGrid.Children.Add(valueFrame, 3, row);

                        if (relatedOption.TypeName == "[Sì / No] + [Valore]")
                        {
                            this.BoolAndValueItemGrid.Children.Add(optionControl.Switch, 2, row);
                        }

                        row++;
                    }
                }
            }
            catch (Exception e)
            {
                Log.AddErrorEntry(e, "DataEntryStep2 - GetSiNoValoreOptions");
            }
        }

        /// <summary>
        ///     Crea le option di tipo foto e le aggiunge alla pagina
        /// </summary>
        /// <param name="dataEntryOptions"></param>
        private void GetFotoOptions(IEnumerable<OptionObj> dataEntryOptions)
        {
            try
            {
                // Created before the loop so that ScattaFotoButtonOnClicked and Backup always find
                // a list, even one with no buttons.
                this.photoButtonList = new List<Button>();

                // All photo buttons are stacked in one padded container, which is added to
                // PictureOptionsContainer once even when there are no photo options.
                var photoBtnContainer = new StackLayout();

                var parentContentView = new ContentView()
                {
                    Padding = new Thickness(2, 40, 2, 40),
                    Content = photoBtnContainer
                };

                //Estraggo tutte le option di tipo foto
                var options = dataEntryOptions.Where(opt => opt.TypeName == "[Foto]");

                //Se esistono opzioni di tipo foto le aggiungo alla pagina
                this.PicturesOptionsImageContainer.IsVisible = options.Any();
                foreach (var relatedOption in options)
                {
                    // A photo option needs both a description and an image prefix, because the
                    // prefix becomes part of the file name and CheckFoto looks for it.
                    if (!string.IsNullOrEmpty(relatedOption.Description) &&
                        !string.IsNullOrEmpty(relatedOption.OptionImageImagePrefix))
                    {
                        // Every counter starts at 0 here. Backup later replaces the whole
                        // dictionary if a saved copy exists.
                        this.photoCounters.Add(relatedOption.Guid, 0);

                        // CommandParameter carries the option object, which is how the shared
                        // click handler knows which option the photo belongs to.
                        var photoButton = new Button
                        {
                            Text = relatedOption.OptionImageButtonTitle,
                            CommandParameter = relatedOption,
                            BackgroundColor = StyleHelper.btn_primary,
                            TextColor = Color.White
                        };

                        photoButton.Clicked += ScattaFotoButtonOnClicked;

                        var photoButtonContentView = new ContentView()
                        {
                            Padding = new Thickness(40, 2, 40, 2),
                            Content = photoButton
                        };

                        photoBtnContainer.Children.Add(photoButtonContentView);
                        this.photoButtonList.Add(photoButton);
                    }
                }

                this.PictureOptionsContainer.Children.Add(parentContentView);
            }
            catch (Exception e)
            {
                Log.AddErrorEntry(e, "DataEntryStep2 - GetFotoOptions");
            }
        }

        /// <summary>
        ///     Crea le option di tipo elenco di selezone e le aggiunge alla pagina
        /// </summary>
        /// <param name="dataEntryOptions"></param>
        private void GetElencoSelezioneOptions(IEnumerable<OptionObj> dataEntryOptions)
        {
            try
            {
                // Row counter for the pick-list grid, independent of the other grids.
                var row = 0;

                //Estraggo tutte le option di tipo scelta booleana (Si/No) e tipo so/no + valore
                var options = dataEntryOptions.Where(opt => opt.TypeName == "[Elenco di selezione]");

                //Se esistono opzioni bool le aggiungo alla pagina
                this.ListDataImageContainer.IsVisible = options.Any();

                foreach (var relatedOption in options)
                {
                    if (!string.IsNullOrEmpty(relatedOption.Description))
                    {
                        this.ListDataItemGrid.RowDefinitions.Add(new RowDefinition());

                        var optionControl = new DossierOptionUI(relatedOption);

                        this.dossierOptionsControls.Add(optionControl);

                        // A separate label shows the description, while optionControl.Caption,
                        // holding the same text, is the one ValidateDataEntry reads.
                        var captionLabel = new Label { Text = relatedOption.Description, VerticalTextAlignment = TextAlignment.Center };


                        var pickerEntry = optionControl.PickerValue;

                        // The picker lists the Value strings of the option's ValueList. The
                        // selection is stored as that text, not as an index, and Backup selects it
                        // again by text.
                        foreach (var ov in relatedOption.ValueList)
                        {
                            pickerEntry.Items.Add(ov.Value);
                        }

                        // Saves the selected text into the matching compiled entry and the row.
                        // With SelectedIndex at -1 the Items lookup throws, and the empty catch
                        // discards that, so nothing is saved for a cleared picker.
                        pickerEntry.SelectedIndexChanged += (sender, e) =>
                        {
                            try
                            {
                                Picker picker = sender as Picker;

                                DossierTable item =
                                    SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);

                                Session.CurrentDossier.DossierOptionsUserCompiled.Where(x =>
                                        x.Option.Guid == optionControl.Option.Guid).FirstOrDefault().ValueSelected =
                                    picker.Items[picker.SelectedIndex];

                                item.DossierContent = JsonConvert.SerializeObject(Session.CurrentDossier);
                                SqliteServices.GetInstance.InsertDossier(item);
                            }
                            catch (Exception)
                            {
                            }
                        };

                        var pickerFrame = new Frame
                        {
                            BorderColor = Color.Transparent,
                            HasShadow = false,
                            Margin = new Thickness(5, 5, 5, 5),
                            BackgroundColor = Color.Black,
                            CornerRadius = 5,
                            Padding = new Thickness(0, 0, 0, 0),
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand
                        };

                        var captionContentView = new ContentView()
                        {
                            Padding = 20,
                            Content = captionLabel,
                            Margin = 0,
                        };

                        var selectionListContentView = new ContentView()
                        {
                            Padding = 0,
                            Content = pickerEntry,
                            Margin = 1,
                            BackgroundColor = Color.White
                        };

                        pickerFrame.Content = selectionListContentView;

                        // Two columns: description in 0 and the framed picker in 1.
                        this.ListDataItemGrid.Children.Add(captionContentView, 0, row);
                        this.ListDataItemGrid.Children.Add(pickerFrame, 1, row);

                        row++;
                    }
                }
            }
            catch (Exception e)
            {
                Log.AddErrorEntry(e, "DataEntryStep2 - GetElencoSelezioneOptions");
            }
        }

        /// <summary>
        ///     Gestione click scatta e carica foto
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ScattaFotoButtonOnClicked(object sender, EventArgs e)
        {
            try
            {
                // Checks the camera permission through Xamarin.Essentials and asks for it only if
                // it is not already granted. If it is still refused, the user is told, the app
                // settings are opened and no photo is taken.
                var cameraPermission = await Permissions.CheckStatusAsync<Permissions.Camera>();
                if (cameraPermission != PermissionStatus.Granted)
                {
                    cameraPermission = await Permissions.RequestAsync<Permissions.Camera>();
                    if (cameraPermission != PermissionStatus.Granted)
                    {
                        await DisplayAlert("Attenzione", "Per scattare le foto devi consentire all'app di accedere alla fotocamera", "Ok");
                        CrossPermissions.Current.OpenAppSettings();
                        return;
                    }
                }

                // Shows the in-progress message before any capture starts. Every path below either
                // hides it or replaces it with an error.
                this.labelPhoto.Text = Session.Translations["Elaboration_Progress"];
                this.labelPhoto.TextColor = Color.Black;
                this.labelPhoto.FontAttributes = FontAttributes.None;
                this.ContentPhotoMessage.IsVisible = true;

                Button refButton = (Button)sender;
                OptionObj relatedOption = refButton.CommandParameter as OptionObj;
                // The file name is the dossier Guid, an underscore, the prefix, then "_" and the
                // counter for multi-image options, then ".jpg". For example, Guid G, prefix Front
                // and counter 2 give "G_Front_2.jpg", while a single-image option always gives
                // "G_Front.jpg", so a retake adds a second list entry with the same name.
                string indexString = "";
                refButton.Text = relatedOption.OptionImageButtonTitle;
                indexString = relatedOption.OptionImageImagePrefix;

                if (relatedOption.OptionImageHasMultiImages)
                {
                    indexString = relatedOption.OptionImageImagePrefix + string.Format("_{0}", this.photoCounters[relatedOption.Guid]);
                    // Before the capture the button shows the current count, which is the index
                    // the new photo will take.
                    refButton.Text = relatedOption.OptionImageButtonTitle + "[" + this.photoCounters[relatedOption.Guid] + "]";
                }

                var imageName = Session.CurrentDossier.Guid + "_" + indexString + ".jpg";

                // Locks the forward, cancel and all photo buttons so no second capture or send can
                // start while the camera is open.
                this.loadingPanel.IsRunning = true;
                this.annullaButton.IsEnabled = false;
                this.avantiButton.IsEnabled = false;

                foreach (var btn in this.photoButtonList)
                {
                    btn.IsEnabled = false;
                    btn.TextColor = Color.Gray;
                }

                // Directory, album saving and compression come from ConfigurationSettings. A
                // missing key or an unparsable value throws, and the catch below restores the
                // buttons and shows the error.
                var mediaFile = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    Directory = Session.ConfigurationSettings["PHOTO_ALBUM_FOLDER"].ToString(),
                    PhotoSize = PhotoSize.Medium, //Grandezza della foto
                    Name = imageName,
                    RotateImage = true,
                    DefaultCamera = CameraDevice.Rear, //Camera di default aperta
                    SaveToAlbum = Convert.ToBoolean(Session.ConfigurationSettings["PHOTO_SAVE_TO_ALBUM"].ToString()), //Salvataggio delle foto scattate in galleria
                    CompressionQuality = int.Parse(Session.ConfigurationSettings["PHOTO_COMPRESSION_QUALITY"].ToString()) //Livello di compressione della foto
                });

                // Makes sure the step 2 list exists before adding to it or serializing it.
                if (Session.DossierFilesStep2 == null) Session.DossierFilesStep2 = new List<DossierImage>();

                // A null result goes to the else branch, which shows the error message and
                // restores the buttons.
                if (mediaFile != null)
                {
                    // The bytes are Base64-encoded and then URL-encoded, and that string is what
                    // gets uploaded later as the image content.
                    var photoBytes = PictureHelper.StreamToArray(mediaFile.GetStream());
                    Session.DossierFilesStep2?.Add(new DossierImage
                    {
                        Content = WebUtility.UrlEncode(Convert.ToBase64String(photoBytes)),
                        Name = imageName
                    });

                    // Increments only after the image is in the list. The next multi-image photo
                    // then gets the next index: the first is saved as "_0", and the button then
                    // shows [1].
                    this.photoCounters[relatedOption.Guid]++;

                    // Saves the image list, the dossier JSON and the counters together, so Backup
                    // can rebuild both the images and the button labels.
                    var item = SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);
                    item.Page = "DataEntryStep2";
                    item.DossierImageDataEntryStep2 = JsonConvert.SerializeObject(Session.DossierFilesStep2);
                    item.DossierContent = JsonConvert.SerializeObject(Session.CurrentDossier);
                    item.PhotoCounterDataEntryStep2 = JsonConvert.SerializeObject(this.photoCounters);
                    SqliteServices.GetInstance.InsertDossier(item);

                    this._takenPhotoCount += 1;
                    // Marks this option's button green. Backup does the same on reload when the
                    // saved counter is above 0.
                    refButton.BackgroundColor = StyleHelper.btn_success;
                    this.loadingPanel.IsRunning = false;
                    this.annullaButton.IsEnabled = true;
                    this.avantiButton.IsEnabled = true;
                    foreach (var btn in this.photoButtonList)
                    {
                        btn.IsEnabled = true;
                        btn.TextColor = Color.White;
                    }

                    this.ContentPhotoMessage.IsVisible = false;

                    if (relatedOption.OptionImageHasMultiImages)
                    {
                        indexString = relatedOption.OptionImageImagePrefix + string.Format("_{0}", this.photoCounters[relatedOption.Guid]);
                        refButton.Text = relatedOption.OptionImageButtonTitle + "[" + this.photoCounters[relatedOption.Guid] + "]";
                    }
                }
                else
                {
                    // On a null result the message stays visible as a red error instead of being
                    // hidden, and the counters and saved row are left as they were.
                    this.loadingPanel.IsRunning = false;
                    this.annullaButton.IsEnabled = true;
                    this.avantiButton.IsEnabled = true;

                    this.labelPhoto.Text = Session.Translations["Photo_Elaboration_Error"];
                    this.labelPhoto.TextColor = Color.Red;
                    this.labelPhoto.FontAttributes = FontAttributes.Bold;
                    this.ContentPhotoMessage.IsVisible = true;

                    foreach (var btn in this.photoButtonList)
                    {
                        btn.IsEnabled = true;
                        btn.TextColor = Color.White;
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure, including permission, configuration or storage errors, leaves the
                // page usable again with the error shown, and is logged.
                this.loadingPanel.IsRunning = false;
                this.annullaButton.IsEnabled = true;
                this.avantiButton.IsEnabled = true;

                this.labelPhoto.Text = Session.Translations["Photo_Elaboration_Error"];
                this.labelPhoto.TextColor = Color.Red;
                this.labelPhoto.FontAttributes = FontAttributes.Bold;
                this.ContentPhotoMessage.IsVisible = true;

                foreach (var btn in this.photoButtonList)
                {
                    btn.IsEnabled = true;
                    btn.TextColor = Color.White;
                }

                Log.AddErrorEntry(exception, "DataEntryStep2 - ScattaFotoButtonOnClicked");
            }
        }

        /// <summary>
        ///     Verifica se inserite tutte le foto obbligatorie
        /// </summary>
        private static string CheckFoto()
        {
            // Builds the text of the confirmation popup. Required photo prefixes with no matching
            // image are listed under a header written once.
            var builder = new StringBuilder();
            try
            {
                var requiredPhotoFound = false;

                // A required photo counts as taken when any step 2 image name starts with the
                // dossier Guid and its prefix. A prefix that begins another prefix is therefore
                // satisfied by the other photo.
                var requiredPhotos = Session.CurrentDossier.RelatedOptions.Where(opt =>
                    opt.TypeName == "[Foto]" && opt.OptionImageIsRequired);

                foreach (var requiredPhoto in requiredPhotos)
                {
                    // With no step 2 list at all, every required photo counts as missing.
                    if (Session.DossierFilesStep2 == null ||
                        !Session.DossierFilesStep2.Any(df => df.Name.StartsWith(Session.CurrentDossier.Guid + "_" + requiredPhoto.OptionImageImagePrefix)))
                    {
                        if (!requiredPhotoFound)
                        {
                            requiredPhotoFound = true;
                            builder.AppendLine(Session.Translations["Dossier_Entry2_Dialog_sendCheck_text1"] + "\n");
                        }

                        builder.AppendLine("\t-" + requiredPhoto.OptionImageImagePrefix);
                    }
                }

                // This line runs whether or not anything is missing, so a completed run always
                // returns non-empty text. The caller therefore shows the confirmation popup either
                // way, listing missing prefixes only when there are some.
                builder.AppendLine("\n" + Session.Translations["Dossier_Entry2_Dialog_sendCheck_text2"]);
            }
            catch (Exception e)
            {
                // On an exception, whatever text was built so far is returned, possibly empty. An
                // empty result makes the caller skip the popup and the send.
                Log.AddErrorEntry(e, "DataEntryStep2 - CheckFoto");
            }

            return builder.ToString();
        }


        /// <summary>
        ///     Validazione del modello verifica che siano compilati tutti i campi
        /// </summary>
        private string ValidateDataEntry()
        {
            // Returns an empty string when every checked control is filled; avantiButton_OnClicked
            // treats exactly "" as valid. Only "[Valore]", "[Sì / No] + [Valore]" and pick-list
            // controls are checked.
            var builder = new StringBuilder();
            try
            {
                var requiredOptionFound = false;

                // Makes sure the step 2 image list exists, so the later send can add it to the
                // upload list without a null check.
                if (Session.DossierFilesStep2 == null) Session.DossierFilesStep2 = new List<DossierImage>();

                foreach (var dossierOptionsControl in this.dossierOptionsControls)
                {
                    switch (dossierOptionsControl.Option.TypeName)
                    {
                        case "[Valore]":
                            // A plain value option is always required.
                            if (string.IsNullOrEmpty(dossierOptionsControl.Value.Text))
                            {
                                if (!requiredOptionFound)
                                {
                                    requiredOptionFound = true;
                                    // Only this case adds a blank line after the header, so the
                                    // spacing of the message depends on which kind of option fails
                                    // first.
                                    builder.AppendLine(Session.Translations["Dossier_Entry2_Dialog_text"]);
                                    builder.AppendLine();
                                }

                                builder.AppendLine("-" + dossierOptionsControl.Caption.Text);
                            }

                            break;

                        case "[Sì / No] + [Valore]":
                            // A switch+value option needs a value only while its switch is on.
                            if (dossierOptionsControl.Switch.IsToggled &&
                                string.IsNullOrEmpty(dossierOptionsControl.Value.Text))
                            {
                                if (!requiredOptionFound)
                                {
                                    requiredOptionFound = true;
                                    builder.AppendLine(Session.Translations["Dossier_Entry2_Dialog_text"]);
                                }

                                builder.AppendLine("-" + dossierOptionsControl.Caption.Text);
                            }

                            break;

                        case "[Elenco di selezione]":
                            // An unselected picker has SelectedIndex -1. If the picker were null,
                            // the lifted comparison would be false and nothing would be reported.
                            if (dossierOptionsControl.PickerValue?.SelectedIndex < 0)
                            {
                                if (!requiredOptionFound)
                                {
                                    requiredOptionFound = true;
                                    builder.AppendLine(Session.Translations["Dossier_Entry2_Dialog_text"]);
                                }

                                builder.AppendLine("-" + dossierOptionsControl.Caption.Text);
                            }

                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception, the messages built so far are returned. If that is empty, the
                // dossier is treated as valid.
                Log.AddErrorEntry(e, "DataEntryStep2 - ValidateDataEntry");
            }

            return builder.ToString();
        }

        /// <summary>
        ///     Salva il dossier dataEntry
        /// </summary>
        private void SaveDossierOptionsUserCompiledObj()
        {
            // Copies the state of the controls into the DossierOptionsUserCompiled entries just
            // before sending. The first failure, such as a missing compiled entry, stops the loop
            // and leaves the remaining options unchanged.
            try
            {
                foreach (var dossierOptionsControl in this.dossierOptionsControls)
                {
                    // GPS and notes are set inside the loop, so with no option controls they are
                    // not touched here. The GPS values are overwritten later in
                    // ImageWarningPopup_PopupClicked anyway.
                    var dossier = Session.CurrentDossier;

                    //GPS NO PIÙ OBBLIGATORIO IN DEFINITIVO
                    dossier.GpsLatitude = "0";
                    dossier.GpsLongitute = "0";

                    dossier.Notes = this.NoteEntry.Text;

                    var option = dossier.DossierOptionsUserCompiled.FirstOrDefault(o =>
                        o.Option.Guid == dossierOptionsControl.Option.Guid);

                    switch (dossierOptionsControl.Option.TypeName)
                    {
                        case "[Sì / No]":
                            option.IsSelected = dossierOptionsControl.Switch.IsToggled;
                            break;
                        case "[Valore]":
                            option.IsSelected = true;
                            option.ValueSelected = dossierOptionsControl.Value?.Text;
                            break;
                        case "[Sì / No] + [Valore]":
                            var toggle = dossierOptionsControl.Switch.IsToggled;
                            option.IsSelected = toggle;
                            // When the switch is off, any earlier ValueSelected is left as it was;
                            // only IsSelected becomes false.
                            if (!toggle) break;
                            option.ValueSelected = dossierOptionsControl.Value?.Text;
                            break;
                        case "[Elenco di selezione]":
                            option.IsSelected = true;
                            var picker = dossierOptionsControl.PickerValue;
                            // Requires a selection. ValidateDataEntry blocks the send when a
                            // picker has none, so SelectedIndex should be 0 or more here.
                            option.ValueSelected = picker?.Items[picker.SelectedIndex];
                            break;
                        case "[Foto]":
                            option.IsSelected = true;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.AddErrorEntry(e, "DataEntryStep2 - SaveDossierOptionsUserCompiledObj");
            }
        }

        /// <summary>
        ///     Gestione del pulsante per inviare il dossier al server
        /// </summary>
        private async void avantiButton_OnClicked(object sender, EventArgs e)
        {
            try
            {
                // Sending is a two-step flow: inputs are validated first, then the photo
                // confirmation popup decides through ImageWarningPopup_PopupClicked whether the
                // send starts.
                string message = this.ValidateDataEntry();

                if (message == "")
                {
                    String photoMessageString = CheckFoto();
                    if (photoMessageString != String.Empty)
                    {
                        // The popup has forward and cancel buttons. Its handler only acts on Yes,
                        // so choosing cancel leaves the page as it is.
                        var imageWarningPopup = new PopupDialog(Session.Translations["SelectDossier_Dialog_title"], photoMessageString, String.Empty, true, true, Session.Translations["Dossier_Entry1_button_Forward"], Session.Translations["Dossier_Entry1_button_Cancel"], 120, 120, true);
                        imageWarningPopup.PopupClicked += this.ImageWarningPopup_PopupClicked;
                        await this.Navigation.PushPopupAsync(imageWarningPopup, false);
                    }
                }
                else
                {
                    // Shows the list of missing values with a single OK button, and nothing is
                    // sent.
                    var popup = new PopupDialog(Session.Translations["SelectDossier_Dialog_title"], message, string.Empty, true,
                        false, "OK", string.Empty, 120, 120, true);

                    await this.Navigation.PushPopupAsync(popup, false);
                }
            }
            catch (Exception exception)
            {
                Log.AddErrorEntry(exception, "DataEntryStep2 - avantiButton_OnClicked");
            }
        }

        /// <summary>
        /// Runs the whole send after the user confirms: it saves the control values, closes the
        /// dossier, sets the GPS fields, uploads the images in chunks, sends the dossier info, then
        /// clears the session and returns to the dossier list.
        /// </summary>
        public async void ImageWarningPopup_PopupClicked(object sender, PopupClickEventArgs e)
        {
            try
            {
                if (e.Selected == PopupClickEventArgs.YesNo.Yes)
                {
                    //Disiscrizione ai valori tracciati dal GPS
                    MessagingCenter.Unsubscribe<NotificationHelper, Position>(this,
                        NotificationHelper.GpsTrackingNotificationMessage);

                    // A 70 percent black overlay covers the page, and both buttons are disabled
                    // until the send ends or fails.
                    this.LayoutIndicator.BackgroundColor = Color.FromRgba(0, 0, 0, 0.7);

                    if (Session.Translations.ContainsKey("App_Waiting_Message"))
                    {
                        this.LayoutIndicatorLabel.Text = Session.Translations["App_Waiting_Message"];
                    }
                    else
                    {
                        this.LayoutIndicatorLabel.IsVisible = false;
                    }

                    this.LayoutIndicator.IsVisible = true;
                    this.avantiButton.IsEnabled = false;
                    this.annullaButton.IsEnabled = false;

                    // The control values must be copied into the dossier before it is serialized
                    // below.
                    this.SaveDossierOptionsUserCompiledObj();

                    var dossierFiles = new List<DossierImage>();
                    //unite liste immagini da inviare
                    dossierFiles.AddRange(Session.DossierFilesStep1);
                    dossierFiles.AddRange(Session.DossierFilesStep2);
                    //taglio lista immagini in pezzi di 4 foto

                    var dossierFilesChunked = splitList(dossierFiles, 4);

                    // The status is set in the dossier JSON that is saved to the row and sent to
                    // the server below.
                    Session.CurrentDossier.Status = "Closed";

                    // Falls back to the geolocator's last known position when the session has
                    // none. Errors are ignored, and with no position the coordinates become empty
                    // strings, replacing the "0" set by SaveDossierOptionsUserCompiledObj.
                    if (Session.LastKnownPosition == null)
                    {
                        try
                        {
                            var lastKnownPosition = await CrossGeolocator.Current.GetLastKnownLocationAsync();
                            if (lastKnownPosition != null)
                            {
                                Session.LastKnownPosition = lastKnownPosition;
                            }
                        }
                        catch
                        {
                        }
                    }

                    Session.CurrentDossier.GpsLatitude = Session.LastKnownPosition != null ? Session.LastKnownPosition.Latitude.ToString() : string.Empty;
                    Session.CurrentDossier.GpsLongitute = Session.LastKnownPosition != null ? Session.LastKnownPosition.Longitude.ToString() : string.Empty;

                    //TENTATIVO DI INVIO
                    DossierTable dossier =
                        SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);
                    // The row is marked as tried and saved with the closed dossier before any
                    // upload, so a failure below still leaves it stored locally.
                    dossier.TriedToSend = true;
                    dossier.DossierContent = JsonConvert.SerializeObject(Session.CurrentDossier);
                    SqliteServices.GetInstance.InsertDossier(dossier);

                    var fileSended = true;

                    // Chunks are sent one after another, in order.
                    foreach (var chunkOfImages in dossierFilesChunked)
                    {
                        try
                        {
                            var result = await ServiceManager.UploadDossierFilesAsync(Session.Token,
                                Session.CurrentDossier.Guid,
                                chunkOfImages);
                            // Logs the chunk size against the total number of images and the
                            // server result.
                            Log.AddErrorEntry(
                                $"Foto inviate, numero: {chunkOfImages.Count}/{dossierFilesChunked.Sum(x => x.Count)} - result: {result.Success}",
                                "DataEntryStep2", false, "INFO");
                            // One chunk that returns Success false stops the dossier info update,
                            // and the dossier stays for the background re-send. With no images at
                            // all this stays true, and the info update is sent.
                            fileSended &= result.Success;
                        }
                        catch (Exception ex)
                        {
                            // An exception during any upload ends the send: the remaining chunks
                            // and the info update are skipped, the session dossier is cleared, and
                            // the page is replaced by the dossier list. The row keeps TriedToSend.
                            fileSended = false;
                            DependencyService.Get<IGetToast>()
                                .GetToast("Impossibile salvare le foto momentaneamente, dossier salvato in locale", "");
                            Log.AddErrorEntry(ex.StackTrace, "DataEntryStep2", false, "ERROR");
                            Session.RemoveCurrentDossier();
                            dossierFiles.Clear();
                            dossierFilesChunked.Clear();
                            this.Navigation.InsertPageBefore(new Dossiers(), this);
                            await this.Navigation.PopAsync();
                            return;
                        }
                    }

                    // The dossier info is sent only if every chunk reported success.
                    if (fileSended)
                    {
                        var result =
                            await ServiceManager.UpdateDossierInfoAsync(Session.Token, Session.CurrentDossier);

                        if (result.Success)
                        {
                            // The row's status is updated only after the server accepts the info.
                            // The row object was read before the uploads, so this write keeps the
                            // DossierContent saved just above.
                            dossier.Status = "Close";
                            SqliteServices.GetInstance.InsertDossier(dossier);

                            this._sendDossierSucceeded = true;
                            await this.DisplayAlert("", Session.Translations["Dossier_Entry2_Dialog_send_text"], "Ok");

                            Log.AddErrorEntry($"Dossier chiuso - Options: {Session.CurrentDossier.DossierOptionsUserCompiled.Count}",
                                "DataEntryStep2", false, "INFO");
                        }
                    }

                    // Reached on success and on a rejected upload or info update alike: the
                    // session dossier is cleared and the page is replaced by the dossier list.
                    Session.RemoveCurrentDossier();
                    dossierFiles.Clear();
                    dossierFilesChunked.Clear();
                    // Inserting the list page below this one and then popping swaps this page for
                    // a fresh Dossiers page.
                    this.Navigation.InsertPageBefore(new Dossiers(), this);
                    await this.Navigation.PopAsync();
                }
            }
            catch (Exception exception)
            {
                // Any failure before navigation hides the overlay and re-enables both buttons so
                // the user can try again.
                this.LayoutIndicator.IsVisible = false;
                this.avantiButton.IsEnabled = true;
                this.annullaButton.IsEnabled = true;

                DependencyService.Get<IGetToast>().GetToast("Errore, riprova", "");
                Log.AddErrorEntry(exception, "DataEntryStep2 - Sending");
            }
        }

        /// <summary>
        ///     Gestione pulsante CLICK - EVENT -'Annulla dossier'
        /// </summary>
        private async void annullaButton_OnClicked(object sender, EventArgs e)
        {
            try
            {
                // Asks for confirmation first. The reset itself happens only in
                // PopupCancel_PopupClicked, and only on Yes.
                var questionPage = new PopupDialog(Session.Translations["Moving_Dialog_title"],
                    Session.Translations["Moving_Dialog_text"],
                    Session.Translations["Moving_Dialog_text2"], true, true,
                    Session.Translations["Button_yes"],
                    Session.Translations["Button_no"],
                    75, 75, false);

                questionPage.PopupClicked += this.PopupCancel_PopupClicked;

                await this.Navigation.PushPopupAsync(questionPage, false);
            }
            catch (Exception exception)
            {
                Log.AddErrorEntry(exception, "DataEntryStep2 - annullaButton_OnClicked");
            }
        }

        /// <summary>
        /// After Yes, asks the server to reset the dossier. Only when that succeeds are the local
        /// row and the session dossier removed and the dossier list shown. Otherwise the page is
        /// unlocked with an error toast.
        /// </summary>
        private async void PopupCancel_PopupClicked(object sender, PopupClickEventArgs e)
        {
            try
            {
                if (e.Selected == PopupClickEventArgs.YesNo.Yes)
                {
                    this.LayoutIndicator.BackgroundColor = Color.FromRgba(0, 0, 0, 0.7);

                    if (Session.Translations.ContainsKey("App_Waiting_Message"))
                    {
                        this.LayoutIndicatorLabel.Text = Session.Translations["App_Waiting_Message"];
                    }
                    else
                    {
                        this.LayoutIndicatorLabel.IsVisible = false;
                    }

                    this.LayoutIndicator.IsVisible = true;
                    this.avantiButton.IsEnabled = false;
                    this.annullaButton.IsEnabled = false;

                    // The local row is deleted only after the server confirms the reset, so a
                    // failed reset keeps the local data.
                    var resetResults =
                        await ServiceManager.ResetDossierAsync(Session.Token, Session.CurrentDossier);

                    if (resetResults.Success)
                    {
                        Log.AddErrorEntry("Dossier resettato (Cliccato Annulla)", "DataEntryStep2", false, "INFO");
                        var item =
                            SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);
                        SqliteServices.GetInstance.RemoveDossier(item);
                        Session.RemoveCurrentDossier();
                        this.LayoutIndicator.IsVisible = false;
                        this.Navigation.InsertPageBefore(new Dossiers(), this);
                        await this.Navigation.PopAsync();
                    }
                    else
                    {
                        DependencyService.Get<IGetToast>().GetToast("Errore, riprova", "");
                        this.LayoutIndicator.IsVisible = false;
                        this.avantiButton.IsEnabled = true;
                        this.annullaButton.IsEnabled = true;
                    }
                }
            }
            catch (Exception exception)
            {
                Log.AddErrorEntry(exception, "DataEntryStep2 - PopupCancel_PopupClicked");
            }
        }

        private void NoteEntry_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Saves the note into the dossier and the row on every change, then caps it at 400
                // characters. The save happens before the trim, but setting Text fires this
                // handler again, so a 401-character text is saved, trimmed to 400, and saved again
                // at 400.
                var entry = this.NoteEntry;

                string text = entry.Text;
                Session.CurrentDossier.Notes = NoteEntry.Text;

                DossierTable item =
                    SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense);
                item.DossierContent = JsonConvert.SerializeObject(Session.CurrentDossier);
                SqliteServices.GetInstance.InsertDossier(item);

                if (text.Length > 400)
                {
                    text = text.Remove(text.Length - 1);
                    entry.Text = text;
                }
            }
            catch (Exception exception)
            {
                Log.AddErrorEntry(exception, "DataEntryStep2 - NoteEntry_OnTextChanged");
            }
        }

        /// <summary>
        /// Returning true consumes the hardware back button, so the page can only be left through
        /// forward or cancel.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// Splits the list into consecutive slices of at most nSize, keeping the order. For 10
        /// images and nSize 4, i takes 0, 4 and 8, giving ranges (0,4), (4,4) and (8,2). An empty
        /// list gives an empty result, and nSize must be positive or i never advances.
        /// </summary>
        public static List<List<DossierImage>> splitList(List<DossierImage> images, int nSize = 30)
        {
            var list = new List<List<DossierImage>>();

            try
            {
                for (var i = 0; i < images.Count; i += nSize)
                {
                    list.Add(images.GetRange(i, Math.Min(nSize, images.Count - i)));
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep2 - splitList");
            }

            return list;
        }

        /// <summary>
        /// Restores what earlier visits saved in the row: the images of both steps, the photo
        /// counters with their button labels, the notes and every option control. The first
        /// exception skips the rest and shows an error toast.
        /// </summary>
        private void Backup()
        {
            try
            {
                // Each GetDossier call reads the row again. A list is replaced only when its JSON
                // column is not empty, so otherwise the session keeps whatever it already held.
                if (!string.IsNullOrEmpty(
                        SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense)
                        .DossierImageDataEntryStep2))
                { Session.DossierFilesStep2 = JsonConvert.DeserializeObject<List<DossierImage>>(SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense).DossierImageDataEntryStep2); }

                if (!string.IsNullOrEmpty(
                        SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense)
                            .DossierImageDataEntryStep1))
                { Session.DossierFilesStep1 = JsonConvert.DeserializeObject<List<DossierImage>>(SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense).DossierImageDataEntryStep1); }

                if (!string.IsNullOrEmpty(
                        SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense)
                            .PhotoCounterDataEntryStep2))
                {
                    // Replaces the dictionary seeded by GetFotoOptions. A photo option whose Guid
                    // is missing from the saved copy makes the indexer below throw, and then the
                    // notes and controls are not restored.
                    this.photoCounters = JsonConvert.DeserializeObject<Dictionary<string, int>>(
                        SqliteServices.GetInstance.GetDossier(Session.CurrentDossier.CodeAndCarLicense)
                            .PhotoCounterDataEntryStep2);

                    List<OptionObj> options = Session.CurrentDossier.RelatedOptions;

                    foreach (var btn in this.photoButtonList)
                    {
                        // Buttons are matched to options by their Text, which at this point is
                        // still the plain OptionImageButtonTitle. If two options share a title,
                        // the first one found is used.
                        if (options.Any(x => x.OptionImageButtonTitle == btn.Text))
                        {
                            string key = options.Where(x => x.OptionImageButtonTitle == btn.Text).FirstOrDefault().Guid;
                            if (this.photoCounters[key] > 0)
                            {
                                btn.BackgroundColor = StyleHelper.btn_success;
                                // Appends the count the same way the click handler does; for
                                // example, title "Front" with count 2 becomes "Front[2]".
                                if (options.Where(x => x.OptionImageButtonTitle == btn.Text).FirstOrDefault().OptionImageHasMultiImages)
                                    btn.Text += string.Format("[{0}]", this.photoCounters[key]);
                            }
                        }
                    }
                }

                // Restores the saved note text into the note entry.
                this.NoteEntry.Text = Session.CurrentDossier?.Notes;

                foreach (var dossierOptionsControl in this.dossierOptionsControls)
                {
                    switch (dossierOptionsControl.Option.TypeName)
                    {
                        case "[Sì / No]":
                            // IsSelected is nullable, and null is restored as false. Setting
                            // IsToggled to true fires the Toggled handler, which saves the row
                            // again.
                            dossierOptionsControl.Switch.IsToggled = Session.CurrentDossier.DossierOptionsUserCompiled
                                .Where(x =>
                                    x.Option.Guid == dossierOptionsControl.Option.Guid).FirstOrDefault().IsSelected ??
                                                                     false;
                            break;
                        case "[Valore]":
                            dossierOptionsControl.Value.Text = Session.CurrentDossier.DossierOptionsUserCompiled
                                .Where(x =>
                                    x.Option.Guid == dossierOptionsControl.Option.Guid).FirstOrDefault().ValueSelected;
                            break;
                        case "[Sì / No] + [Valore]":
                            bool toggle = Session.CurrentDossier.DossierOptionsUserCompiled.Where(x =>
                                x.Option.Guid == dossierOptionsControl.Option.Guid).FirstOrDefault().IsSelected ?? false;
                            // A saved false leaves the switch in its initial off state with the
                            // value hidden, and the saved value is not restored.
                            if (!toggle) break;
                            dossierOptionsControl.Switch.IsToggled = toggle;
                            dossierOptionsControl.Value.Text = Session.CurrentDossier.DossierOptionsUserCompiled
                                .Where(x =>
                                    x.Option.Guid == dossierOptionsControl.Option.Guid).FirstOrDefault().ValueSelected;
                            break;
                        case "[Elenco di selezione]":
                            // Selects the picker item equal to the saved text, which fires
                            // SelectedIndexChanged and saves the row again.
                            dossierOptionsControl.PickerValue.SelectedItem = Session.CurrentDossier.DossierOptionsUserCompiled
                                .Where(x =>
                                    x.Option.Guid == dossierOptionsControl.Option.Guid).FirstOrDefault()
                                .ValueSelected;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "DataEntryStep2 - Backup");
                // Besides the log entry, the user sees a toast so a partly restored dossier is
                // noticed.
                DependencyService.Get<IGetToast>().GetToast("Errore nel dossier", "");
            }
        }
    }
}
