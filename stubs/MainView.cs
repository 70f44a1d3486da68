// Stand-in for gdGCS, the ground control station that loads this plug-in (served by no registry):
// its main window with the Tools > Map Tools menu and the map, the plug-in loading, its messages and
// its vehicle link. The host's messages each write one line to standard output.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using gdGCS.GDMavlink;
using GMap.NET;
using GMap.NET.WindowsForms;
using Newtonsoft.Json;

namespace GDPlugin
{
    public interface IPlugin
    {
        DarkUI.Docking.DarkToolWindow pluginUI { get; set; }
        bool isWidget { get; }
        string Name { get; }
        string InsertAfter { get; }
        string MenuPath { get; }
        string gcsVersion { get; }
        bool isLicenseValidated { get; set; }
        void RunOnStart();
        void Run();
        void RunOnClose();
    }
}

namespace gdGCS.GDMap
{
    public class GDMapPanel
    {
        public GMapControl MapControl { get; set; }
    }
}

namespace gdGCS.GDMap.GMapMarkers
{
    public class GMapMarkerPlane : GMapMarker
    {
        public GMapMarkerPlane(PointLatLng position) : base(position)
        {
        }
    }

    /// <summary>Where a breach is predicted: a red ring</summary>
    public class GMapMarkerFootprint : GMapMarker
    {
        public GMapMarkerFootprint(PointLatLng position) : base(position)
        {
        }

        public override void OnRender(Graphics g, Point local)
        {
            using (var pen = new Pen(Color.Red, 3)) g.DrawEllipse(pen, local.X - 10, local.Y - 10, 20, 20);
        }
    }
}

namespace gdGCS
{
    public static class JsonFile
    {
        public static T Read<T>(string path) => JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
    }

    public static class MessageColorManager
    {
        public static void AddMessage(string text, string source, string level, string target, bool popup) =>
            Console.WriteLine($"[message {level}] {source}: {text}");
    }

    public class Log
    {
        public void Info(string text) => Console.WriteLine("[log info] " + text);
        public void Warning(string text, Exception ex) => Console.WriteLine($"[log warning] {text} {ex?.Message}");
    }

    /// <summary>The map panel: one map control under two names</summary>
    public class DockMap
    {
        public GMapControl MainMap { get; }
        public GDMap.GDMapPanel GDMap { get; }

        public DockMap(GMapControl map)
        {
            MainMap = map;
            GDMap = new GDMap.GDMapPanel { MapControl = map };
        }

        public void MessageCritical(string text)
        {
            Console.WriteLine("[critical] " + text);
            MainMap.CriticalMessage = text;
        }

        public void FlashMessage(string text, int seconds, Color color) => Console.WriteLine("[flash] " + text);
    }

    public class MainView : Form
    {
        private static MainView _instance;
        private readonly List<GDPlugin.IPlugin> _plugins = new List<GDPlugin.IPlugin>();

        public static DockMap _dockMap;
        public static MAVConnection MavConnection;
        public static MissionStorage.Mission Mission = new MissionStorage.Mission();
        public static Log log = new Log();
        public static Utilities.UnitsConverter UnitsConverter = new Utilities.UnitsConverter();
        public static bool isDayMode = true;
        public static bool isNetworkAvailable = true;
        public static event EventHandler ColorModeSwitched;
        public static event EventHandler Connected;
        public static event EventHandler Disconnected;

        public MenuStrip TopMenuToolStrip { get; } = new MenuStrip();

        public static MainView GetInstance() => _instance;

        public static void ReportDebug(string text) => Console.WriteLine("[debug] " + text);

        public MainView(PointLatLng center, double zoom)
        {
            _instance = this;
            Text = "gdGCS (stand-in)";
            ClientSize = new Size(1024, 700);
            var tools = new ToolStripMenuItem("Tools") { Name = "Menu_Tools" };
            tools.DropDownItems.Add(new ToolStripMenuItem("Map Tools") { Name = "Menu_Map_Tools" });
            TopMenuToolStrip.Items.Add(tools);
            var map = new GMapControl { Dock = DockStyle.Fill, Position = center };
            map.Zoom = zoom;
            _dockMap = new DockMap(map);
            Controls.Add(map);
            Controls.Add(TopMenuToolStrip);
            MainMenuStrip = TopMenuToolStrip;
        }

        /// <summary>Creates every plug-in found in the DLLs of a folder and starts it</summary>
        public List<GDPlugin.IPlugin> StartPlugins(string folder)
        {
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (Type type in types.Where(t => typeof(GDPlugin.IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                {
                    var plugin = (GDPlugin.IPlugin)Activator.CreateInstance(type);
                    log.Info("Starting plug-in " + plugin.Name);
                    plugin.RunOnStart();
                    _plugins.Add(plugin);
                }
            }
            return _plugins;
        }

        public static void Connect(MAVConnection connection)
        {
            MavConnection = connection;
            Connected?.Invoke(null, EventArgs.Empty);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            foreach (var plugin in _plugins) plugin.RunOnClose();
            _plugins.Clear();
            base.OnFormClosed(e);
        }
    }
}
