/*
 * Carries a publishable and a secret key as two settable strings, null until assigned.
 */
namespace MeltaNor.Model
{
    using Helpers;
    using Xamarin.Forms;
    
    public class OpenALPRKey
    {
        // Propiedades
        public string PublishableKey { get; set; }

        public string SecretKey { get; set; }
    }
}
