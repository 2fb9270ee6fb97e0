using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MeltaNor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TargaCheck : ContentPage
    {
        public delegate void ChangedEventHandler(object sender, EventArgs e);

        /* Evento generato quando viene premuto il pulsante di conferma */
        public event ChangedEventHandler ValueChanged;

        /* Variabile pubblica di valore che utilizzerà l'interfaccia chiamante alla chiusura della pagina */
        public string Value { get; set; }

        public TargaCheck()
        {
            try
            {
                InitializeComponent();

                licenseDossier.Text = "(" + Services.Session.CurrentDossier.CarLicense + ")";
                targaEntry.Text = Services.Session.ALPRCarLicense;
                // A plate already detected on the dossier takes precedence over the ALPR reading
                // whenever it is non-empty.
                if (!String.IsNullOrEmpty(Services.Session.CurrentDossier.CarLicenseDetected))
                    targaEntry.Text = Services.Session.CurrentDossier.CarLicenseDetected;

                // The translations object is the binding context so the indexer bindings in the
                // XAML, like [Dossier_Entry1_Dialog_carLicensePlate_title], resolve.
                BindingContext = Services.Session.Translations;
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the page still opens with whatever fields were filled
                // before the failure.
                Services.Log.AddErrorEntry(ex, "TargaCheck - TargaCheck");
            }
        }


        /* Pulsante annulla premuto */
        private async void OnAnnullaClicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /* Pulsante conferma premuto */
        private async void OnConfermaClicked(object sender, EventArgs e)
        {
            try
            {
                // Whitespace-only input counts as empty. Only plain spaces are stripped, so "AB
                // 123 CD" becomes "AB123CD" while tabs stay.
                if (!String.IsNullOrWhiteSpace(targaEntry.Text))
                {
                    /* Setto la variabile pubblica di valore e chiudo la pagina */
                    Value = targaEntry.Text.Replace(" ", "");
                    // The modal is closed before ValueChanged is raised, so the caller's handlers
                    // run with their own page back on top.
                    await Navigation.PopModalAsync();

                    /* Informo l'interfaccia chiamante, in modo che esegua le proprie procedure */
                    ValueChanged.Invoke(this, new EventArgs());
                }
                else
                {
                    await DisplayAlert(Services.Session.Translations["Dossier_Entry1_Dialog_title"], Services.Session.Translations["Dossier_Entry1_Dialog_carLicensePlate_error_text"], "Ok");
                }
            }
            catch (Exception ex)
            {
                Services.Log.AddErrorEntry(ex, "TargaCheck - OnConfermaClicked");
            }
        }
    }
}
