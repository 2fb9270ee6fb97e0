/*
 * Shows a modal popup with an optional header, title, body, footer, rows of requested features and
 * up to two buttons, then reports which button was pressed. The three constructors each forward to
 * initialize, passing empty strings for the header or feature code when they don't take one.
 * initialize creates the XAML controls and then sets their text, visibility and widths; any
 * exception it throws is logged and not rethrown. Each button handler first closes the popup and
 * then raises PopupClicked with Yes or No, so subscribers run after the page has left the popup
 * stack.
 */
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static MeltaNor.Pages.PopupClickEventArgs;

namespace MeltaNor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupDialog : PopupPage
    {
        public delegate void ClickedEventHandler(object sender, PopupClickEventArgs e);
        /// <summary>
        /// Raised after the popup has closed, with YesNo.Yes for the confirm button and YesNo.No
        /// for the cancel button.
        /// </summary>
        public event ClickedEventHandler PopupClicked;

        public PopupDialog(string headerTitle, string title, string body, string footer, bool confirmButtonIsVisible,
                           bool cancelButtonIsVisibile, string confirmText, string cancelText, int confirmButtonWidth,
                           int cancelButtonWidth, bool textAlignment)
        {
            initialize(headerTitle, title, body, footer, confirmButtonIsVisible, cancelButtonIsVisibile,
                       confirmText, cancelText, confirmButtonWidth, cancelButtonWidth, textAlignment, string.Empty);
        }
    
        public PopupDialog(string title, string body, string footer, bool confirmButtonIsVisible,
                           bool cancelButtonIsVisibile, string confirmText, string cancelText, int confirmButtonWidth,
                           int cancelButtonWidth, bool textAlignment)
        {
            // The header title is empty here and in the next constructor, so only the first
            // constructor can show one.
            initialize(string.Empty, title, body, footer, confirmButtonIsVisible, cancelButtonIsVisibile, 
                       confirmText, cancelText, confirmButtonWidth, cancelButtonWidth, textAlignment, string.Empty);
        }

        public PopupDialog(string title, string body, string footer, bool confirmButtonIsVisible,
                          bool cancelButtonIsVisibile, string confirmText, string cancelText, int confirmButtonWidth,
                          int cancelButtonWidth, bool textAlignment, string featuresRequested)
        {
            // Only this constructor passes a feature code through, so only it can make the feature
            // rows visible.
            initialize(string.Empty, title, body, footer, confirmButtonIsVisible, cancelButtonIsVisibile,
                       confirmText, cancelText, confirmButtonWidth, cancelButtonWidth, textAlignment, featuresRequested);
        }

        private void initialize(string headerTitle, string title, string body, string footer, bool confirmButtonIsVisible, 
                                bool cancelButtonIsVisibile, string confirmText, string cancelText, int confirmButtonWidth, 
                                int cancelButtonWidth, bool textAlignment, string featuresRequested)
        {
            try
            {
                // Must run before any named control is used, because those controls are created
                // from the XAML here.
                InitializeComponent();

                // A tap on the dimmed background leaves the popup open, so the user has to answer
                // with one of the buttons.
                this.CloseWhenBackgroundIsClicked = false;

                lbHeaderTitle.Text = headerTitle;
                
                lbTitle.Text = title;
                
                lbWarning.Text = "In questo dossier è previsto:";

                labelTracking.Text = "Tracking";
                imageTracking.Source = ImageSource.FromResource("MeltaNor.Images.tracking_waiting.png");

                labelInfoPhoto.Text = "Foto + informazioni rapporto";
                imageInfoPhoto.Source = ImageSource.FromResource("MeltaNor.Images.InfoPhoto.png");
                
                // The feature code must match exactly and case-sensitively. "TRK-FOTO" shows the
                // warning with both rows, "FOTO" shows only the photo row and "TRK" shows only the
                // tracking row. Any other value, including the empty string from the first two
                // constructors or null, hides all three.
                switch (featuresRequested)
                {
                    case "TRK-FOTO":
                        stackWarning.IsVisible = true;
                        stackTracking.IsVisible = true;
                        stackInfoPhoto.IsVisible = true;
                        break;
                    case "FOTO":
                        stackWarning.IsVisible = true;
                        stackTracking.IsVisible = false;
                        stackInfoPhoto.IsVisible = true;
                        break;
                    case "TRK":
                        stackWarning.IsVisible = true;
                        stackTracking.IsVisible = true;
                        stackInfoPhoto.IsVisible = false;
                        break;
                    default:
                        stackWarning.IsVisible = false;
                        stackTracking.IsVisible = false;
                        stackInfoPhoto.IsVisible = false;
                        break;
                }

                // A null or empty body leaves lbBody as the XAML defines it. A true flag switches
                // the text to start alignment, and false keeps the XAML alignment.
                if (!string.IsNullOrEmpty(body))
                {
                    lbBody.IsVisible = true;
                    if (textAlignment)
                        lbBody.HorizontalTextAlignment = TextAlignment.Start;
                    lbBody.Text = body;
                }

                // The footer follows the same rule: a null or empty value leaves lbFooter as the
                // XAML defines it.
                if (!string.IsNullOrEmpty(footer))
                {
                    lbFooter.IsVisible = true;
                    lbFooter.Text = footer;
                }

                // Visibility, text and width are set on each button independently, so passing
                // false for both flags leaves a popup with no buttons.
                confirmButton.IsVisible = confirmButtonIsVisible;
                confirmButton.Text = confirmText;
                confirmButton.WidthRequest = confirmButtonWidth;

                cancelButton.IsVisible = cancelButtonIsVisibile;
                cancelButton.Text = cancelText;
                cancelButton.WidthRequest = cancelButtonWidth;

                // Set after the explicit texts. Any bindings declared in the XAML resolve against
                // the session's translations object.
                BindingContext = Services.Session.Translations;
            }
            catch (Exception ex) { Services.Log.AddErrorEntry(ex, "PopupDialog - initialize"); }
        }

        async void OnCancelClicked(object sender, EventArgs e)
        {
            try
            {
                // Closes without animation. Awaiting this before raising the event means a handler
                // that opens another popup does so only after this one is gone. An exception
                // thrown here or by a subscriber is logged and not propagated.
                await this.Navigation.PopPopupAsync(false);
                PopupClicked(this, new PopupClickEventArgs(YesNo.No));
            }
            catch (Exception ex) { Services.Log.AddErrorEntry(ex, "PopupDialog - OnCancelClicked"); }
        }

        async void OnConfirmClicked(object sender, EventArgs e)
        {
            try
            {
                // Same sequence as cancel, but reports YesNo.Yes.
                await this.Navigation.PopPopupAsync(false);
                PopupClicked(this, new PopupClickEventArgs(YesNo.Yes));
            }
            catch (Exception ex) { Services.Log.AddErrorEntry(ex, "PopupDialog - OnConfirmClicked"); }
        }
    }
}
