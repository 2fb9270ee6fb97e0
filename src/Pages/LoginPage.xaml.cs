/*
 * Signs a user in to a remote service, either automatically from credentials kept in secure
 * storage or when the login button is tapped. The constructor reads the stored username and
 * password; if both are non-blank, it hides the form and starts the same DoLogin path the button
 * uses. DoLogin asks for device permissions, checks for internet and picks the TEST or PROD
 * environment from the username. It then fetches service configuration, a token, user info,
 * translations and extended info, filling the shared Session before pushing the ActiveUsers page.
 * Failures are logged or shown as toasts, and a finally block restores the form and button once
 * the service calls have begun.
 */
using MeltaNor.Model;
using MeltaNor.Services;
using Newtonsoft.Json;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;

namespace MeltaNor.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        public const string UserNameKey = "App_Username";
        public const string PasswordKey = "App_Password";
        public const string EnvironmentKey = "App_Environment";

        /// <summary>
        /// Static, so it outlives this page instance; DoLogin sets it to "TEST" or "PROD" and
        /// copies it into Session.Environment.
        /// </summary>
        public static string AppEnvironment { get; set; }

        public LoginPage()
        {
            try
            {
                // Creates the named XAML elements, so it must run before versionLabel, imgLogo and
                // the other controls are touched.
                InitializeComponent();

                NavigationPage.SetHasNavigationBar(this, false);

                // The version text is built from the session's version numbers, giving "v. 3.14".
                versionLabel.Text = string.Format("v. {0}.{1}", Session.MAJOR_VERSION, Session.MINOR_VERSION);
                // The embedded resource name is the namespace path plus the folder and file name,
                // so renaming or moving the image breaks this lookup.
                imgLogo.Source = ImageSource.FromResource("MeltaNor.Images.logo_standard.png");
                // Async void and not awaited: it runs up to its first await, and the rest may
                // finish after the constructor returns.
                GetAccountSettings();
                Appearing += LoginPage_Appearing;

                // Binds the translations dictionary so the XAML can look up its texts by key.
                this.BindingContext = Session.Translations;
            }
            catch (Exception ex)
            {
                // Construction errors are logged and swallowed, so the page can still be shown
                // partly set up.
                Log.AddErrorEntry(ex, "LoginPage - LoginPage");
            }

        }

        /// <summary>
        /// Runs each time the page appears, including on return from ActiveUsers, and shows the
        /// form again.
        /// </summary>
        private void LoginPage_Appearing(object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IOrientationHandler>().ForcePortrait();
                SetLoginVisibility(true);
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "LoginPage - LoginPage_Appearing");
            }
        }

        private async void GetAccountSettings()
        {
            try
            {
                // GetAsync yields null for a missing key, and the IsNullOrWhiteSpace check below
                // treats that as no saved login.
                usernameEntry.Text = await SecureStorage.GetAsync("Username");
                passwordEntry.Text = await SecureStorage.GetAsync("Password");
                if (!string.IsNullOrWhiteSpace(usernameEntry.Text) && !string.IsNullOrWhiteSpace(passwordEntry.Text))
                {
                    // Hides the form while the saved credentials are tried. The form comes back
                    // when the login ends, whatever its result.
                    SetLoginVisibility(false);
                    // Not awaited, because DoLogin is async void and handles its own errors and UI
                    // state.
                    DoLogin();
                }
            }
            catch (Exception ex)
            {
                SetLoginVisibility(true);
                Log.AddErrorEntry(ex, "LoginPage - GetAccountSettings");
            }
        }

        /// <summary>
        /// Leaves loginButton alone; DoLogin is responsible for enabling and disabling it.
        /// </summary>
        private void SetLoginVisibility(bool visible)
        {
            usernameEntry.IsVisible = visible;
            passwordEntry.IsVisible = visible;
            Footer.IsVisible = visible;
        }

        private void OnLoginClicked(object sender, EventArgs e)
        {
            try
            {
                // Whitespace-only input counts as empty, so "   " shows the toast instead of
                // logging in.
                if (!string.IsNullOrWhiteSpace(usernameEntry.Text) && !string.IsNullOrWhiteSpace(passwordEntry.Text))
                {
                    DoLogin();
                }
                else
                {
                    // This toast text is fixed English, unlike the translated connection message
                    // in DoLogin.
                    DependencyService.Get<IGetToast>().GetToast("Insert username and password", "");
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "LoginPage - OnLoginClicked");
            }
        }

        private async void DoLogin()
        {
            try
            {
                // Disabled before the prompts, so a second tap cannot start another login.
                loginButton.IsEnabled = false;
                // Its bool result is not checked, so the login continues whatever the user grants.
                await PermissionsAsync();
                // Check Network connectivity
                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                {
                    // Falls back to English when translations are absent or lack the key, which is
                    // the usual case before the first login.
                    internetLabel.Text = Session.Translations != null && Session.Translations.Count > 0 && Session.Translations.ContainsKey("App_Connection_Problem")
                        ? Session.Translations["App_Connection_Problem"]
                        : "Check your internet connection";
                    // Needed because an automatic login hid the form before reaching this point.
                    SetLoginVisibility(true);
                    loginButton.IsEnabled = true;
                    return;
                }

                loadingPanel.IsRunning = true;

                // Only the username is trimmed, so leading or trailing spaces in the password are
                // sent as typed.
                var username = usernameEntry.Text.Trim();
                var password = passwordEntry.Text;

                // Set Environment
                if(username.EndsWith(".testing"))
                {
                    // Replace removes every occurrence, not just the suffix: "user1.testing"
                    // becomes "user1", and "x.testing.testing" becomes "x".
                    username = username.Replace(".testing", string.Empty);
                    AppEnvironment = "TEST";
                    // Colours the label red to mark the test environment until the finally block
                    // resets it.
                    environmentLabel.BackgroundColor = Color.FromRgb(249, 29, 29);
                }
                else
                {
                    AppEnvironment = "PROD";
                }

                Session.Environment = AppEnvironment;
                               
                try
                {                    
                    // Loads the configuration for the chosen environment before any other service
                    // call in this method.
                    await ServiceManager.GetServiceConfiguration(AppEnvironment);

                    var wsResults = await ServiceManager.GetTokenAsync(username, password);                    
                    if (wsResults.Success)
                    {
                        // Stored in Session first, because every later call takes the token.
                        Session.Token = wsResults.TokenValue;
                        UserObj objUser = await ServiceManager.GetUserInfoAsync(Session.Token);
                        if (objUser != null)
                        {
                            // Saves the raw entry text, so a ".testing" suffix is kept and the
                            // next automatic login picks the same environment. The call is not
                            // awaited, so the writes may finish after navigation.
                            SaveAccountSettings();
                            Session.LoggedUser = objUser;
                            await ServiceManager.GetTranslationsAsync(Session.Token);
                            await ServiceManager.UpdateUserExtendedInfo(Session.Token);
                            // Subscribes to a push topic named by the user's Guid, which is only
                            // available once LoggedUser is set.
                            Plugin.FirebasePushNotification.CrossFirebasePushNotification.Current.Subscribe(Session.LoggedUser.Guid);
                            // The false argument turns off the push animation.
                            await Navigation.PushAsync(new ActiveUsers(), false);                            
                        }
                        else
                        {
                            DependencyService.Get<IGetToast>().GetToast("Error, retry", "");
                            // The token was already stored, so the app properties and the session
                            // are cleared to avoid leaving a half-logged-in state.
                            Application.Current.Properties.Clear();
                            Session.ClearSession();
                        }
                    }
                    else
                    {
                        Session.ClearSession();
                        DependencyService.Get<IGetToast>().GetToast("Check username and password", "");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from any of the service calls above end here, after any partial
                    // Session changes they made.
                    DependencyService.Get<IGetToast>().GetToast("Error, retry", "");
                    Log.AddErrorEntry(ex, "LoginPage - DoLogin API CALL");
                }
                finally
                {
                    // Runs after both success and failure, so the button and the form are shown
                    // again and the test colour reset even after navigating away.
                    SetLoginVisibility(true);
                    loadingPanel.IsRunning = false;
                    loginButton.IsEnabled = true;
                    environmentLabel.BackgroundColor = Color.Default;
                }
            }
            catch (Exception ex)
            {
                // Catches errors raised before the inner try, such as in the connectivity or
                // environment steps.
                Log.AddErrorEntry(ex, "LoginPage - DoLogin");
            }
        }

        /// <summary>
        /// Checks five permissions in turn and requests only those not yet granted. It returns
        /// false if any request is refused, e.g. storage granted but camera denied gives false. An
        /// exception skips the remaining checks and also gives false.
        /// </summary>
        private async Task<bool> PermissionsAsync()
        {
            bool ok = true;
            try
            {
                //storage
                var result = await CrossPermissions.Current.CheckPermissionStatusAsync<StoragePermission>();
                if (result != PermissionStatus.Granted)
                {
                    result = await CrossPermissions.Current.RequestPermissionAsync<StoragePermission>();
                    if (result != PermissionStatus.Granted)
                    {
                        ok = false;
                    }
                }
                //camera
                result = await CrossPermissions.Current.CheckPermissionStatusAsync<CameraPermission>();
                if (result != PermissionStatus.Granted)
                {
                    result = await CrossPermissions.Current.RequestPermissionAsync<CameraPermission>();
                    if (result != PermissionStatus.Granted)
                    {
                        ok = false;
                    }
                }
                //location
                result = await CrossPermissions.Current.CheckPermissionStatusAsync<LocationAlwaysPermission>();
                if (result != PermissionStatus.Granted)
                {
                    result = await CrossPermissions.Current.RequestPermissionAsync<LocationAlwaysPermission>();
                    if (result != PermissionStatus.Granted)
                    {
                        ok = false;
                    }
                }

                result = await CrossPermissions.Current.CheckPermissionStatusAsync<LocationPermission>();
                if (result != PermissionStatus.Granted)
                {
                    result = await CrossPermissions.Current.RequestPermissionAsync<LocationPermission>();
                    if (result != PermissionStatus.Granted)
                    {
                        ok = false;
                    }
                }

                result = await CrossPermissions.Current.CheckPermissionStatusAsync<LocationWhenInUsePermission>();
                if (result != PermissionStatus.Granted)
                {
                    result = await CrossPermissions.Current.RequestPermissionAsync<LocationWhenInUsePermission>();
                    if (result != PermissionStatus.Granted)
                    {
                        ok = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ok = false;
                Log.AddErrorEntry(ex, "LoginPage - PermissionsAsync");
            }
            return ok;
        }

        /// <summary>
        /// Async void, so the caller cannot tell when or whether the writes succeeded; failures are
        /// only logged.
        /// </summary>
        private async void SaveAccountSettings()
        {
            try
            {
                await SecureStorage.SetAsync("Username", usernameEntry.Text);
                await SecureStorage.SetAsync("Password", passwordEntry.Text);
            }
            catch (Exception ex)
            {
                Log.AddErrorEntry(ex, "LoginPage - SaveAccountSettings");
            }
        }
    }
}
