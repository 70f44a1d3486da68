using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using gdGCS;
using GMap.NET;
using GMap.NET.WindowsForms;
using Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AirspacesPlugin.Tests
{
    /// <summary>
    /// The stand-in gdGCS started as a pilot starts it: its main window on a UI thread of its own, the
    /// plug-ins of the test folder started, and what the host writes to standard output captured
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// A single writer for every Host, because Console.SetOut is process-wide. Each Host reads
        /// only from its own start offset.
        /// </summary>
        private static readonly StringWriter _output = new StringWriter();
        private static Thread _ui;
        private static Control _invoker;
        private readonly int _outputStart;

        public MainView View { get; private set; }
        public GDPlugin.IPlugin Plugin { get; private set; }
        public string UserData { get; }

        private static void StartUi()
        {
            // The lock ensures that only one UI thread is ever started, however many Hosts are
            // made.
            lock (_output)
            {
                if (_ui != null) return;
                // Synchronized, because the UI thread, the server threads and the test thread all
                // write here.
                Console.SetOut(TextWriter.Synchronized(_output));
                var ready = new ManualResetEvent(false);
                Control invoker = null;
                _ui = new Thread(() =>
                {
                    // CreateControl makes the handle on the UI thread. Invoke needs that handle
                    // and runs its calls on this thread.
                    invoker = new Control();
                    invoker.CreateControl();
                    // Signalled before Application.Run, because calls invoked earlier wait in the
                    // message queue until the loop starts.
                    ready.Set();
                    Application.Run();
                }) { IsBackground = true };
                // Windows Forms needs a single-threaded apartment.
                _ui.SetApartmentState(ApartmentState.STA);
                _ui.Start();
                ready.WaitOne();
                _invoker = invoker;
                // end the message loop before the test process exits
                AppDomain.CurrentDomain.ProcessExit += (s, e) =>
                {
                    invoker.BeginInvoke((Action)Application.ExitThread);
                    // Bounded, so that the process exit is not held up.
                    _ui.Join(2000);
                };
            }
        }

        /// <summary>
        /// Resets the shared statics, because all tests run in one process one after another.
        /// </summary>
        public Host(string userData = null, double lat = 46.5, double lng = 6.6, double zoom = 11)
        {
            UserData = userData ?? NewUserData();
            Directory.CreateDirectory(UserData);
            Dir.UserData = UserData;
            MainView.MavConnection = null;
            gdGCS.GDCommon.Terrain.Ground = null;
            // The offset is taken before anything starts, so Output holds only this host's lines.
            _outputStart = _output.ToString().Length;
            StartUi();
            Ui(() =>
            {
                View = new MainView(new PointLatLng(lat, lng), zoom);
                View.Show();
                // Single throws unless the test folder yields exactly one plug-in.
                Plugin = View.StartPlugins(Path.GetDirectoryName(typeof(Airspaces).Assembly.Location)).Single();
            });
        }

        /// <summary>A user data folder of the host's own name, gdGCS, as the pilot's process uses</summary>
        public static string NewUserData() => Path.Combine(Path.GetTempPath(), "airspaces-tests", Guid.NewGuid().ToString("N"), "gdGCS");

        public string Output => _output.ToString().Substring(_outputStart);

        /// <summary>
        /// Invoke blocks until the action has run on the UI thread and rethrows its exceptions
        /// here.
        /// </summary>
        public T Ui<T>(Func<T> action) => (T)_invoker.Invoke(action);

        public void Ui(Action action) => _invoker.Invoke(action);

        /// <summary>
        /// Searches the drop-downs at every depth. Throws if the name is missing or appears twice.
        /// </summary>
        public ToolStripItem Item(string name) => Ui(() => All(View.TopMenuToolStrip.Items).Single(i => i.Name == name));

        private static IEnumerable<ToolStripItem> All(ToolStripItemCollection items) =>
            items.Cast<ToolStripItem>().SelectMany(i => new[] { i }.Concat(i is ToolStripDropDownItem d ? All(d.DropDownItems) : Enumerable.Empty<ToolStripItem>()));

        public GMapOverlay Overlay => Ui(() => MainView._dockMap.MainMap.Overlays.Single(o => o.Id == "RestrictedAreasOverlay"));

        /// <summary>Clicks a menu item without waiting, as a dialog may open</summary>
        public void Click(string name)
        {
            ToolStripItem item = Item(name);
            _invoker.BeginInvoke((Action)(() => item.PerformClick()));
        }

        /// <summary>Waits for a dialog, types into it, presses one of its buttons and gives its text</summary>
        public string Answer(string title, string button, string input = null)
        {
            // Polls the UI thread every 100 ms until the dialog is visible.
            Form dialog = Until(() => Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible)));
            return Ui(() =>
            {
                string text = dialog.Controls.OfType<Label>().First().Text;
                if (input != null) dialog.Controls.OfType<TextBox>().First().Text = input;
                dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
                return text;
            });
        }

        /// <summary>Waits up to 20 s for a value</summary>
        public static T Until<T>(Func<T> value, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                T result = value();
                // null, false and an int 0 mean "not yet". A 0 of another numeric type counts as a
                // result.
                if (result != null && !result.Equals(false) && !result.Equals(0)) return result;
                // The deadline is checked after a try, so value is always called at least once.
                if (DateTime.Now > end) throw new TimeoutException("waited in vain");
                Thread.Sleep(100);
            }
        }

        /// <summary>Calls a private method of the plug-in, as its handlers do</summary>
        public object Call(string method, params object[] args) => Ui(() =>
            typeof(Airspaces).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, args));

        /// <summary>Runs the plug-in's update worker on a request, as its Import and Download items do</summary>
        public void Update(List<string> files = null, List<string> countries = null, string country = "", bool isCustom = false)
        {
            // The type and property names must match the plug-in's private ones, or this throws.
            Type requestType = typeof(Airspaces).GetNestedType("AirspaceDataParsingRequest", BindingFlags.NonPublic);
            object request = Activator.CreateInstance(requestType);
            requestType.GetProperty("Files").SetValue(request, files);
            requestType.GetProperty("CountriesToDownload").SetValue(request, countries);
            requestType.GetProperty("ImportCountry").SetValue(request, country);
            requestType.GetProperty("IsCustom").SetValue(request, isCustom);
            Call("BeginAirspaceUpdate", request, "updating", true);
            Until(() => !(bool)typeof(Airspaces).GetProperty("IsCollectionUpdating", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin));
        }

        /// <summary>The map moves: the plug-in redraws on the map's MouseUp</summary>
        public void Pan(double lat, double lng, double zoom)
        {
            Ui(() =>
            {
                var map = MainView._dockMap.MainMap;
                map.Position = new PointLatLng(lat, lng);
                map.Zoom = zoom;
                // OnMouseUp is protected, so it is called through reflection to raise the map's
                // MouseUp handlers.
                typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(map, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
            });
        }

        /// <summary>Closes the host and any dialog still open, such as an error the test did not answer</summary>
        public void Dispose()
        {
            // Closes the main view as well. The UI thread keeps running, because Application.Run
            // was started without a form.
            if (View != null) Ui(() => Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Close()));
        }
    }
}
