// Stand-in for Android starting the app and for the user's finger: the phone, the simulated insoles, MainActivity's launch and typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Android.Bluetooth;
using Android.Content;
using Android.StandIn;
using loadpad.Droid;
using Syncfusion.XForms.TreeView;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Chart = Syncfusion.SfChart.XForms.SfChart;

namespace loadpad.Launcher
{
    // One per process: the phone it drives is static.
    public sealed class AppLauncher
    {
        private readonly string dataFolder;
        private readonly string deviceList;
        private readonly List<SimulatedPeripheral> insoles = new List<SimulatedPeripheral>();
        private readonly Dictionary<VisualElement, Android.Views.View> natives = new Dictionary<VisualElement, Android.Views.View>();
        private int logged;

        public AppLauncher(string dataFolder, string deviceList)
        {
            this.dataFolder = dataFolder;
            this.deviceList = deviceList;
        }

        public bool Stopped { get; private set; }

        // Starts the phone and the app as the home screen's icon does; returns the first screen.
        public string Start()
        {
            if (dataFolder != null)
            {
                AppContext.SetData("loadpad.DataFolder", Path.GetFullPath(dataFolder));
            }
            Phone.Start();
            Phone.OtherApp = Browse;
            if (deviceList != null)
            {
                insoles.AddRange(LoadInsoles(deviceList));
            }
            var strings = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "strings.xml")).Root.Elements("string")
                .ToDictionary(s => (string)s.Attribute("name"), s => s.Value);
            foreach (var kind in typeof(Resource).GetNestedTypes())
            {
                foreach (var f in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsLiteral))
                {
                    Phone.ResourceNames[(int)f.GetRawConstantValue()] = kind.Name == "String" && strings.TryGetValue(f.Name, out var s) ? s : f.Name;
                }
            }
            Forms.ViewInitialized += (s, e) => natives[e.View] = e.NativeView;
            Phone.StartActivity(new Intent(Android.App.Application.Context, typeof(MainActivity)).SetAction("android.intent.action.MAIN"));
            return Show(null);
        }

        // Runs one typed command; returns what it answers and the screen after it.
        public string Execute(string command)
        {
            if (Stopped)
            {
                return "stopped\n";
            }
            command = command.Trim();
            int space = command.IndexOf(' ');
            string verb = space < 0 ? command : command.Substring(0, space);
            string rest = space < 0 ? "" : Unquote(command.Substring(space + 1));
            int last = rest.LastIndexOf(' ');
            string head = last < 0 ? rest : rest.Substring(0, last).Trim(), tail = last < 0 ? "" : rest.Substring(last + 1);
            string reply = null;
            try
            {
                switch (verb)
                {
                    case "":
                    case "show":
                        break;
                    case "tap":
                        reply = Touch(rest, Tap);
                        break;
                    case "hold":
                        reply = Touch(rest, Hold);
                        break;
                    case "type":
                        int cut = rest.IndexOf(' ');
                        string text = cut < 0 ? "" : Unquote(rest.Substring(cut + 1));
                        reply = Touch(cut < 0 ? rest : rest.Substring(0, cut), t => Type(t, text));
                        break;
                    case "toggle":
                        reply = Touch(rest, t => t is Switch s ? Set(() => s.IsToggled = !s.IsToggled) : t is CheckBox c ? Set(() => c.IsChecked = !c.IsChecked) : "it is no switch");
                        break;
                    case "pick":
                        reply = int.TryParse(tail, out int index) ? Touch(head, t => Pick(t, index)) : "usage: pick NAME INDEX";
                        break;
                    case "answer":
                        Phone.Invoke(() => reply = Alerts.Answer(rest) ? null : $"no alert has the button \"{rest}\"");
                        break;
                    case "back":
                        Phone.Back();
                        break;
                    case "wait":
                        if (!double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                        {
                            return "usage: wait SECONDS\n";
                        }
                        Thread.Sleep(TimeSpan.FromSeconds(seconds));
                        break;
                    case "pause":
                        Phone.Pause();
                        break;
                    case "resume":
                        Phone.Resume();
                        break;
                    case "open":
                        string uri = rest.StartsWith("content:") || rest.StartsWith("file:") ? rest : new Uri(Path.GetFullPath(rest)).AbsoluteUri;
                        Phone.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri)));
                        break;
                    case "battery":
                        if (!int.TryParse(rest, out int percent))
                        {
                            return "usage: battery PERCENT\n";
                        }
                        Phone.BatteryPercent = percent;
                        break;
                    case "insole":
                        var insole = insoles.Find(p => p.Name == head) ?? SimulatedPeripheral.Find(head);
                        if (insole == null || tail != "on" && tail != "off")
                        {
                            return insole == null ? $"no insole \"{head}\"\n" : "usage: insole NAME off|on\n";
                        }
                        insole.IsOn = tail == "on";
                        break;
                    case "quit":
                        Stop();
                        return "";
                    default:
                        return $"unknown command \"{verb}\"\n";
                }
            }
            catch (Exception e)
            {
                // What the app throws on the main thread while handling a touch ends up where Android reports a crash.
                Phone.Log("crash: " + e);
            }
            return Show(reply);
        }

        // The user closes the app: its activities finish.
        public void Stop()
        {
            if (Stopped)
            {
                return;
            }
            Stopped = true;
            Phone.Invoke(() => Phone.Activities.ToList().ForEach(a => a.Finish()));
            Settle();
            // The app's process ends here: the subscriptions of its pages and views end with it.
            var center = MessagingCenter.Instance;
            var all = (System.Collections.IDictionary)center.GetType().GetField("_subscriptions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(center);
            foreach (System.Collections.IList list in all.Values)
            {
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (((WeakReference)list[i].GetType().GetProperty("Subscriber").GetValue(list[i])).Target is Element)
                    {
                        list.RemoveAt(i);
                    }
                }
            }
        }

        // The phone's browser: it follows a web page's redirects until they leave the web, and hands that address
        // to the app that takes it (a sign-in's redirect back to the app).
        private static async void Browse(Intent intent)
        {
            try
            {
                using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false });
                var address = intent.Data.ToString();
                while (address.StartsWith("http"))
                {
                    using var response = await http.GetAsync(address).ConfigureAwait(false);
                    address = response.Headers.Location?.OriginalString ?? "";
                }
                if (address.Length > 0)
                {
                    Phone.Invoke(() => Phone.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(address))));
                }
            }
            catch (Exception e)
            {
                Phone.Log("browser: " + e.Message);
            }
        }

        // The simulated insoles of the device list file, created and registered.
        private static IEnumerable<SimulatedPeripheral> LoadInsoles(string file) => InsoleSimulator.Insole.Load(file);

        // Lets the main loop run what is due now and what that posts, then prints the screen and the new log lines.
        private string Show(string reply)
        {
            Settle();
            var text = new StringBuilder();
            if (reply != null)
            {
                text.Append(reply).Append('\n');
            }
            Phone.Invoke(() => text.Append(new Screen()));
            lock (Phone.ScreenLog)
            {
                for (; logged < Phone.ScreenLog.Count; logged++)
                {
                    text.Append("log: ").Append(Phone.ScreenLog[logged].Replace("\n", "\n  ")).Append('\n');
                }
            }
            return text.ToString();
        }

        private static void Settle()
        {
            for (int i = 0; i < 8; i++)
            {
                Thread.Sleep(15);
                Phone.Invoke(() => { });
            }
        }

        private static string Touch(string key, Func<object, string> action)
        {
            string reply = null;
            Phone.Invoke(() =>
            {
                var screen = new Screen();
                var target = screen.Find(key);
                reply = target == null ? $"nothing on the screen is called \"{key}\""
                    : screen.AlertOpen ? "an alert is open: answer it"
                    : target.Layer < screen.TopLayer ? $"\"{key}\" is covered by a popup"
                    : !Enabled(target.Item) ? $"\"{key}\" is disabled"
                    : action(target.Item);
            });
            return reply;
        }

        private static bool Enabled(object item) => item switch
        {
            VisualElement v => v.IsEnabled,
            MenuItem m => m.IsEnabled,
            Row r => r.List.IsEnabled && r.Cell.IsEnabled,
            Node n => n.Tree.IsEnabled,
            _ => true
        };

        private static string Tap(object item)
        {
            switch (item)
            {
                case Button b:
                    b.SendClicked();
                    return null;
                case MenuItem m:
                    ((IMenuItemController)m).Activate();
                    return null;
                case Page tab when tab.Parent is TabbedPage tabs:
                    tabs.CurrentPage = tab;
                    return null;
                case Row r:
                    r.List.NotifyRowTapped(r.Index, r.Cell);
                    return null;
                case Node n:
                    n.Tree.Tap(n.Item);
                    return null;
                case Switch s:
                    return Set(() => s.IsToggled = !s.IsToggled);
                case CheckBox c:
                    return Set(() => c.IsChecked = !c.IsChecked);
            }
            // The touch goes to the nearest view that takes taps: a gesture, or the list row it lies in.
            for (var e = item as Element; e != null && !(e is Page); e = e.Parent)
            {
                var taps = (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                if (taps?.Count > 0)
                {
                    taps.ForEach(t => t.SendTapped((View)e));
                    return null;
                }
                if (e is Cell cell && cell.Parent is ListView list)
                {
                    list.NotifyRowTapped(((ITemplatedItemsView<Cell>)list).TemplatedItems.ToList().IndexOf(cell), cell);
                    return null;
                }
            }
            return "nothing happens";
        }

        private string Hold(object item)
        {
            if (item is Node n)
            {
                n.Tree.Hold(n.Item, new Point());
                return null;
            }
            if (item is Chart chart && natives.TryGetValue(chart, out var native) && native is Com.Syncfusion.Charts.SfChart c)
            {
                var r = c.SeriesClipRect;
                c.LongPress((r.Left + r.Right) / 2, (r.Top + r.Bottom) / 2);
                return null;
            }
            return "nothing happens on a long press";
        }

        private static string Type(object item, string text)
        {
            switch (item)
            {
                case Entry e:
                    // The finger focuses the entry, types, and the keyboard's Done completes it and takes the focus away.
                    ((IElementController)e).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
                    e.Text = text;
                    e.SendCompleted();
                    ((IElementController)e).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
                    return null;
                case Editor ed:
                    ed.Text = text;
                    ed.SendCompleted();
                    return null;
                default:
                    return "it takes no text";
            }
        }

        private static string Pick(object item, int index)
        {
            if (!(item is Picker p))
            {
                return "it is no picker";
            }
            if (index < 0 || index >= p.Items.Count)
            {
                return $"it has {p.Items.Count} items, from 0";
            }
            p.SelectedIndex = index;
            return null;
        }

        private static string Set(Action change)
        {
            change();
            return null;
        }

        private static string Unquote(string s)
        {
            s = s.Trim();
            return s.Length > 1 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
        }
    }
}
