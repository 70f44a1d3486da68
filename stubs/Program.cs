// Stand-in for gdGCS's start: shows the main window, starts the plug-ins of its own folder and,
// with --uav, connects a stand-in vehicle.
//   gdGCS.exe [--map LAT,LNG,ZOOM] [--uav LAT,LNG,ALT_AMSL[,COURSE_DEG,GROUND_SPEED,VERTICAL_SPEED]]
//             [--param NAME=VALUE]... [--armed] [--ground METRES]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using gdGCS.GDMavlink;
using GMap.NET;
using Utilities;

namespace gdGCS
{
    public static class Program
    {
        private static double[] Numbers(string text) =>
            text.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();

        [STAThread]
        public static int Main(string[] args)
        {
            double[] map = { 46.5, 6.6, 11 };
            double[] uav = null;
            bool armed = false;
            var vehicle = new MAVConnection();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--map": map = Numbers(args[++i]); break;
                    case "--uav": uav = Numbers(args[++i]); break;
                    case "--ground": GDCommon.Terrain.Ground = Numbers(args[++i])[0]; break;
                    case "--armed": armed = true; break;
                    case "--param":
                        string[] pair = args[++i].Split('=');
                        vehicle.ParamList[pair[0]] = new MAVParam(double.Parse(pair[1], CultureInfo.InvariantCulture));
                        vehicle.ParamsCount++;
                        break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }
            Dir.UserData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "gdGCS");
            Directory.CreateDirectory(Dir.UserData);

            var view = new MainView(new PointLatLng(map[0], map[1]), map[2]);
            view.Shown += (s, e) =>
            {
                view.StartPlugins(Dir.UserPlugins);
                if (uav == null) return;
                vehicle.CurrentState.Held = new PointLatLngAlt(uav[0], uav[1], uav[2]);
                if (uav.Length >= 6)
                {
                    vehicle.CurrentState.VehicleGroundCourse = uav[3];
                    vehicle.CurrentState.VehicleGroundSpeed = uav[4];
                    vehicle.CurrentState.VerticalSpeed = (float)uav[5];
                }
                MainView.Connect(vehicle);
                if (armed) vehicle.RaiseArmingStateChanged(true);
            };
            Application.Run(view);
            return 0;
        }
    }
}
