// Stand-in for the phone's screen and touch: the device shell. It reads one command a line from
// standard input, runs it on the UI thread and prints the screen (the alert if one is open, else
// the top popup, else the top modal page, else the top page of the navigation stack).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneStandIn
{
    public class DeviceShell
    {
        private readonly Application app;
        private readonly BlockingCollection<string> commands = new BlockingCollection<string>();
        private AlertArguments alert;
        private Page shown;
        private List<(Element Element, string Line)> items = new List<(Element, string)>();

        public DeviceShell(Application app)
        {
            this.app = app;
            // Takes over the alert signal that a platform uses to show a native dialog; the alert
            // stays pending until a tap command answers it.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => alert = args);
        }

        /// <summary>
        /// Runs until `quit` or the end of input.
        /// </summary>
        public void Run()
        {
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                    commands.Add(line);
                commands.Add("quit");
            }) { IsBackground = true }.Start();

            Settle();
            Phone.Print(Screen());
            while (true)
            {
                string command;
                while (!commands.TryTake(out command))
                    RunUi(TimeSpan.FromMilliseconds(50));
                command = command.Trim();
                if (command.Length == 0) continue;
                if (command == "quit") break;
                Phone.Print("> " + command);
                try { Execute(command); }
                catch (Exception ex) { Phone.Print("ERROR " + ex.Message); }
                Settle();
                Phone.Print(Screen());
            }
        }

        private void RunUi(TimeSpan wait)
        {
            Phone.Ui.RunOne(wait);
            Refresh();
        }

        /// <summary>
        /// Runs the UI work until nothing new has come for a short while.
        /// </summary>
        private void Settle()
        {
            var end = DateTime.UtcNow.AddSeconds(3);
            while (DateTime.UtcNow < end && Phone.Ui.RunOne(TimeSpan.FromMilliseconds(300)))
                Refresh();
            Refresh();
        }

        private void Pump(double seconds, Func<bool> done = null)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end && (done == null || !done()))
                RunUi(TimeSpan.FromMilliseconds(50));
        }

        /// <summary>
        /// Does what a renderer does when a page comes on screen: enables it and sends
        /// Appearing, and Disappearing to the page it covers.
        /// </summary>
        private void Refresh()
        {
            var page = TopPage();
            if (page == shown) return;
            shown?.SendDisappearing();
            shown = page;
            if (page == null) return;
            // With no renderers here, the flag that a platform renderer sets when it takes on a
            // page is set by reflection on each page as it comes on top.
            typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SetValue(page, true);
            page.SendAppearing();
        }

        private Page TopPage()
        {
            var modal = app.MainPage?.Navigation.ModalStack.LastOrDefault();
            if (modal != null) return modal;
            return app.MainPage is NavigationPage navigation ? navigation.CurrentPage : app.MainPage;
        }

        #region Screen
        private string Screen()
        {
            items = new List<(Element, string)>();
            var lines = new List<string>();
            if (alert != null)
            {
                lines.Add("== Alert ==");
                lines.Add(alert.Title);
                lines.Add(alert.Message);
                if (alert.Accept != null) items.Add((null, "Button \"" + alert.Accept + "\""));
                if (alert.Cancel != null) items.Add((null, "Button \"" + alert.Cancel + "\""));
            }
            else
            {
                Page page = PopupNavigation.PopupStack.LastOrDefault() ?? TopPage();
                lines.Add("== " + page?.GetType().Name + " ==");
                if (page != null) Walk(page, Names(page));
            }
            for (int i = 0; i < items.Count; i++)
                lines.Add((i + 1) + " " + items[i].Line);
            lines.Add("== end ==");
            return string.Join(Environment.NewLine, lines);
        }

        private static Dictionary<Element, string> Names(Page page)
        {
            var names = new Dictionary<Element, string>();
            for (var type = page.GetType(); type != null && type.Assembly != typeof(Page).Assembly; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (field.GetValue(page) is Element element && !names.ContainsKey(element))
                        names[element] = field.Name;
            return names;
        }

        private void Walk(Element element, Dictionary<Element, string> names)
        {
            if (element is VisualElement visual && !visual.IsVisible) return;
            names.TryGetValue(element, out var name);
            var line = Describe(element);
            if (line != null)
            {
                if (element is VisualElement v && !v.IsEnabled && !(element is Layout)) line += " (disabled)";
                items.Add((element, (name != null ? name + " " : "") + line));
            }
            if (element is ListView) return;
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Walk(child, names);
        }

        private static string Describe(Element element)
        {
            var tappable = element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any() ? " (tap)" : "";
            switch (element)
            {
                case Label label:
                    return string.IsNullOrWhiteSpace(label.Text) ? null : "Label \"" + label.Text + "\"" + tappable;
                case Button button:
                    return "Button \"" + button.Text + "\"";
                case Entry entry:
                    return "Entry [" + entry.Placeholder + "] \"" + entry.Text + "\"";
                case Editor editor:
                    return "Editor \"" + editor.Text + "\"";
                case Switch toggle:
                    return "Switch " + (toggle.IsToggled ? "on" : "off");
                case Picker picker:
                    return "Picker [" + picker.Title + "] \"" + picker.SelectedItem + "\"" +
                           string.Concat(picker.Items.Select((text, i) => Environment.NewLine + "     item " + (i + 1) + ": " + text));
                case ProgressBar progress:
                    return "ProgressBar " + progress.Progress;
                case ActivityIndicator indicator:
                    return indicator.IsRunning ? "ActivityIndicator running" : null;
                case ListView list:
                    var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    var text = "ListView";
                    for (int i = 0; i < rows.Count; i++)
                        text += Environment.NewLine + "     row " + (i + 1) + ": " + (rows[i] as TextCell)?.Text +
                                (Equals(rows[i].BindingContext, list.SelectedItem) ? " (selected)" : "");
                    return text;
                case Image _:
                    return "Image" + tappable;
                default:
                    return tappable.Length > 0 ? element.GetType().Name + tappable : null;
            }
        }
        #endregion

        #region Commands
        private void Execute(string command)
        {
            var parts = command.Split(new[] { ' ' }, 2);
            var rest = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "type":
                {
                    var args = rest.Split(new[] { ' ' }, 2);
                    ((InputView)Find(args[0])).Text = args.Length > 1 ? args[1] : "";
                    break;
                }
                case "tap":
                    Tap(rest);
                    break;
                case "row":
                {
                    var args = rest.Split(' ');
                    var list = (ListView)Find(args[0]);
                    int index = int.Parse(args[1]) - 1;
                    list.NotifyRowTapped(index, ((ITemplatedItemsView<Cell>)list).TemplatedItems[index]);
                    break;
                }
                case "pick":
                {
                    var args = rest.Split(' ');
                    ((Picker)Find(args[0])).SelectedIndex = int.Parse(args[1]) - 1;
                    break;
                }
                case "toggle":
                    var toggle = (Switch)Find(rest);
                    toggle.IsToggled = !toggle.IsToggled;
                    break;
                case "back":
                    (app.MainPage.Navigation.ModalStack.LastOrDefault() ?? app.MainPage).SendBackButtonPressed();
                    break;
                case "photo":
                    if (!Phone.AnswerCamera(File.ReadAllBytes(rest))) Phone.Print("ERROR no camera open");
                    break;
                case "cancel":
                    if (!Phone.AnswerCamera(null)) Phone.Print("ERROR no camera open");
                    break;
                case "gps":
                {
                    var args = rest.Split(' ');
                    Phone.Geolocator.SetPosition(double.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture),
                                                 double.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture));
                    break;
                }
                case "network":
                    Phone.NetworkOn = rest == "on";
                    Connectivity.RaiseChanged();
                    break;
                case "wait":
                    Pump(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case "until":
                {
                    var seconds = 30.0;
                    var text = rest;
                    var last = rest.LastIndexOf(' ');
                    if (last > 0 && double.TryParse(rest.Substring(last + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var given))
                    {
                        seconds = given;
                        text = rest.Substring(0, last);
                    }
                    Pump(seconds, () => Screen().Contains(text));
                    if (!Screen().Contains(text)) Phone.Print("TIMEOUT waiting for " + text);
                    break;
                }
                default:
                    Phone.Print("ERROR unknown command " + parts[0]);
                    break;
            }
        }

        private void Tap(string target)
        {
            if (alert != null)
            {
                var args = alert;
                // With both buttons, 1 or the Accept text accepts and 2 or the Cancel text
                // cancels; with no Accept button, 1 cancels, and any other target throws, leaving
                // the alert pending.
                bool accept = target == args.Accept || (target == "1" && args.Accept != null);
                if (!accept && target != args.Cancel && target != (args.Accept != null ? "2" : "1")) throw new ArgumentException("no such alert button " + target);
                alert = null;
                args.SetResult(accept);
                return;
            }
            var element = Find(target);
            if (element is Button button)
            {
                // A tap on a disabled button prints an error here, where a phone would simply
                // ignore the tap.
                if (button.IsEnabled) ((IButtonController)button).SendClicked();
                else Phone.Print("ERROR button disabled");
                return;
            }
            for (var e = element; e != null; e = e.Parent)
            {
                var tap = (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (tap != null)
                {
                    tap.SendTapped((View)e);
                    return;
                }
            }
            throw new ArgumentException("nothing to tap at " + target);
        }

        /// <summary>
        /// An element of the screen by its number, its x:Name or its visible text.
        /// </summary>
        private Element Find(string target)
        {
            Screen();
            if (int.TryParse(target, out var number) && number >= 1 && number <= items.Count)
                return items[number - 1].Element;
            var match = items.FirstOrDefault(i => i.Line.StartsWith(target + " ")).Element
                        ?? items.FirstOrDefault(i => Text(i.Element) == target).Element;
            return match ?? throw new ArgumentException("no element " + target);
        }

        private static string Text(Element element) =>
            element is Label label ? label.Text : element is Button button ? button.Text : (element as InputView)?.Text;
        #endregion
    }
}
