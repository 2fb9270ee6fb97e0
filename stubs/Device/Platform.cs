// Stand-in for the phone itself: the shared device state, the UI thread and the Xamarin.Forms
// platform services (RuntimePlatform "Android") that a platform head would install.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneStandIn
{
    public static class Phone
    {
        private static readonly HashSet<string> granted = new HashSet<string>();
        private static TaskCompletionSource<byte[]> camera;

        public static string DataFolder { get; private set; }
        public static bool NetworkOn { get; set; } = true;
        public static PhoneGeolocator Geolocator { get; } = new PhoneGeolocator();
        public static UiThread Ui { get; private set; }
        public const double ScreenWidth = 411, ScreenHeight = 731;

        /// <summary>
        /// Makes the calling thread the UI thread and installs the platform services, as a
        /// platform head does before it creates the app.
        /// </summary>
        public static void Init(string dataFolder)
        {
            DataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            Ui = new UiThread();
            SynchronizationContext.SetSynchronizationContext(Ui);
            Device.PlatformServices = new PlatformServices();
            Device.Info = new ScreenInfo();
            DependencyService.Register<SystemResources>();
        }

        public static void Print(string line)
        {
            lock (Console.Out)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        public static bool IsGranted(string permission) { lock (granted) return granted.Contains(permission); }

        public static void Grant(string permission) { lock (granted) granted.Add(permission); }

        public static Task<byte[]> OpenCamera(string name)
        {
            camera = new TaskCompletionSource<byte[]>();
            Print("CAMERA open for " + name);
            return camera.Task;
        }

        /// <summary>
        /// Answers the open camera with a picture, or with null when cancelled; false when no
        /// camera is open.
        /// </summary>
        public static bool AnswerCamera(byte[] picture)
        {
            var open = camera;
            camera = null;
            return open != null && open.TrySetResult(picture);
        }
    }

    /// <summary>
    /// The single UI thread: a queue of work that the shell runs, one item at a time.
    /// </summary>
    public class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread = Thread.CurrentThread;

        public bool IsCurrent => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrent) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                queue.Add(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>
        /// Runs one queued item, waiting at most the given time for one; false when none came.
        /// </summary>
        public bool RunOne(TimeSpan wait)
        {
            if (!queue.TryTake(out var work, wait))
                return false;
            try { work(); }
            catch (Exception ex) { Phone.Print("UNHANDLED " + ex); }
            return true;
        }
    }

    internal class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !Phone.Ui.IsCurrent;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// The theme is always Light whatever the system setting, whereas Android reports the theme
        /// the user has chosen.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Phone.Ui.Post(_ => action(), null);

        /// <summary>
        /// This ticker's enable and disable do nothing, so, unlike Android's, it never ticks and
        /// Xamarin.Forms animations driven by it do not advance.
        /// </summary>
        public Ticker CreateTicker() => new IdleTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "");
        }

        public Color GetNamedColor(string name) => Color.Default;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Large: return 22;
                default: return 18;
            }
        }

        /// <summary>
        /// Every view measures as zero by zero, whereas Android measures the native view behind it.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(0, 0));

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
            new System.Net.Http.HttpClient().GetStreamAsync(uri);

        /// <summary>
        /// Throws, whereas Android hands back a per-application isolated store.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>
        /// Only prints the address, whereas Android opens it with the system's handler.
        /// </summary>
        public void OpenUriAction(Uri uri) => Phone.Print("OPEN " + uri);

        public void QuitApplication() => Environment.Exit(0);

        /// <summary>
        /// Calls back on the UI thread at each interval while the callback returns true.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Phone.Ui.Post(__ =>
            {
                if (!callback())
                    timer.Dispose();
            }, null), null, interval, interval);
        }

        private class IdleTicker : Ticker
        {
            protected override void EnableTimer() { }
            protected override void DisableTimer() { }
        }
    }

    internal class ScreenInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(Phone.ScreenWidth * 2, Phone.ScreenHeight * 2);
        public override Size ScaledScreenSize => new Size(Phone.ScreenWidth, Phone.ScreenHeight);
        public override double ScalingFactor => 2;
    }

    public class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
