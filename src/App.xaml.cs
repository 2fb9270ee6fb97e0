/*
 * Starts the app with the session's logout flag cleared, shows a login page inside a navigation
 * stack, and on start stores each refreshed Firebase push token in the session.
 */
using MeltaNor.Pages;
using Plugin.FirebasePushNotification;
using Xamarin.Forms;

namespace MeltaNor
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            Services.Session.JustLogout = false;

            // Wrapping the login page in a NavigationPage lets later pages be pushed onto a back
            // stack.
            MainPage = new NavigationPage(new LoginPage());
        }

        protected override void OnStart()
        {
            base.OnStart();

            CrossFirebasePushNotification.Current.OnTokenRefresh += (s, p) =>
            {
                Services.Session.DeviceIdForPushNotification = p.Token;
            };
        }

        protected override void OnSleep()
        {

        }

        protected override void OnResume()
        {

        }
    }
}
