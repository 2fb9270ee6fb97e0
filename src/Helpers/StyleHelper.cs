using Xamarin.Forms;

namespace MeltaNor.Helpers
{
    /// <summary>
    /// Colours set from code, the same as App.xaml's button styles and DataEntryStep2's tabs.
    /// </summary>
    public static class StyleHelper
    {
        public static readonly Color btn_primary = Color.FromHex("#1b4a72");
        public static readonly Color btn_danger = Color.FromHex("#de114b");
        public static readonly Color btn_success = Color.FromHex("#5cb85c");
        public static readonly Color backgroud_valid = Color.FromHex("#1b4a72");
        public static readonly Color backgroud_invalid = Color.FromHex("#F2F2F2");
    }
}
