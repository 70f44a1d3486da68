// Stand-in for GMap.NET (not served by any registry): the points, overlays, polygons, markers and
// the map control that the plug-in uses. The control is a Web Mercator view with no tiles: it draws
// the overlays' polygons and markers, zooms with the mouse wheel and pans by dragging.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GMap.NET
{
    public struct PointLatLng
    {
        public double Lat { get; set; }
        public double Lng { get; set; }

        public PointLatLng(double lat, double lng)
        {
            Lat = lat;
            Lng = lng;
        }

        public static bool operator ==(PointLatLng a, PointLatLng b) => a.Lat == b.Lat && a.Lng == b.Lng;
        public static bool operator !=(PointLatLng a, PointLatLng b) => !(a == b);
        public override bool Equals(object obj) => obj is PointLatLng p && p == this;
        public override int GetHashCode() => Lat.GetHashCode() ^ Lng.GetHashCode();
        public override string ToString() => $"{Lat},{Lng}";
    }
}

namespace GMap.NET.WindowsForms
{
    /// <summary>A list that the map thread and worker threads may change at once</summary>
    public class ItemList<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();

        public int Count { get { lock (_items) return _items.Count; } }
        public void Add(T item) { lock (_items) _items.Add(item); }
        public bool Remove(T item) { lock (_items) return _items.Remove(item); }
        public bool Contains(T item) { lock (_items) return _items.Contains(item); }
        public void Clear() { lock (_items) _items.Clear(); }
        public IEnumerator<T> GetEnumerator() { lock (_items) return _items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GMapOverlay
    {
        public string Id { get; }
        public ItemList<GMapPolygon> Polygons { get; } = new ItemList<GMapPolygon>();
        public ItemList<GMapMarker> Markers { get; } = new ItemList<GMapMarker>();

        public GMapOverlay(string id)
        {
            Id = id;
        }
    }

    public class GMapPolygon
    {
        public List<PointLatLng> Points { get; }
        public string Name { get; }
        public string ToolTipText { get; set; }
        public bool ShowToolTip { get; set; }
        public Brush Fill { get; set; } = new SolidBrush(Color.FromArgb(0x1e, Color.Blue));
        public Pen Stroke { get; set; } = new Pen(Color.Blue, 2);
        public Brush ToolTipFill { get; set; } = Brushes.White;

        public GMapPolygon(List<PointLatLng> points, string name)
        {
            Points = points;
            Name = name;
        }
    }

    public abstract class GMapMarker
    {
        public PointLatLng Position { get; set; }

        protected GMapMarker(PointLatLng position)
        {
            Position = position;
        }

        /// <summary>
        /// In this stub the base marker takes its screen point as an argument and draws a yellow
        /// dot there, unlike GMap.NET, whose base OnRender takes only the Graphics and draws
        /// nothing.
        /// </summary>
        public virtual void OnRender(Graphics g, Point local)
        {
            g.FillEllipse(Brushes.Yellow, local.X - 5, local.Y - 5, 10, 10);
        }
    }

    public delegate void MapZoomChanged();

    public class GMapControl : UserControl
    {
        private double _zoom = 10;
        private Point? _dragFrom;
        private Point _mouse;

        public PointLatLng Position { get; set; }
        public List<GMapOverlay> Overlays { get; } = new List<GMapOverlay>();
        public event MapZoomChanged OnMapZoomChanged;
        // the latest critical message, shown at the top of the map
        public string CriticalMessage { get; set; } = "";

        public double Zoom
        {
            get { return _zoom; }
            set
            {
                // In this stub the zoom is held to a fixed range of 1 to 20, unlike GMap.NET,
                // which clamps it to the control's MinZoom and MaxZoom properties.
                double zoom = Math.Max(1, Math.Min(20, value));
                if (zoom == _zoom) return;
                _zoom = zoom;
                Invalidate();
                OnMapZoomChanged?.Invoke();
            }
        }

        public GMapControl()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(40, 44, 52);
            // polygons come from worker threads: repaint a few times a second
            var repaint = new Timer { Interval = 300, Enabled = true };
            repaint.Tick += (s, e) => Invalidate();
        }

        private double WorldSize => 256 * Math.Pow(2, _zoom);

        private PointF ToWorld(PointLatLng p)
        {
            double sin = Math.Sin(p.Lat * Math.PI / 180);
            double x = (p.Lng + 180) / 360 * WorldSize;
            double y = (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * WorldSize;
            return new PointF((float)x, (float)y);
        }

        public PointLatLng FromLocalToLatLng(int x, int y)
        {
            PointF center = ToWorld(Position);
            double wx = center.X + x - Width / 2.0;
            double wy = center.Y + y - Height / 2.0;
            double lng = wx / WorldSize * 360 - 180;
            double lat = 90 - 360 * Math.Atan(Math.Exp((wy / WorldSize - 0.5) * 2 * Math.PI)) / Math.PI;
            return new PointLatLng(lat, lng);
        }

        public Point FromLatLngToLocal(PointLatLng p)
        {
            PointF center = ToWorld(Position);
            PointF world = ToWorld(p);
            return new Point((int)(world.X - center.X + Width / 2.0), (int)(world.Y - center.Y + Height / 2.0));
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // the wheel goes to the focused control
            Focus();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Zoom += e.Delta > 0 ? 1 : -1;
        }

        /// <summary>
        /// In this stub any mouse button starts a pan, unlike GMap.NET, where only the control's
        /// DragButton drags the map, and that is the right button by default.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            _dragFrom = e.Location;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            _mouse = e.Location;
            if (_dragFrom.HasValue)
            {
                Position = FromLocalToLatLng(Width / 2 - (e.X - _dragFrom.Value.X), Height / 2 - (e.Y - _dragFrom.Value.Y));
                _dragFrom = e.Location;
            }
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _dragFrom = null;
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            GMapPolygon hovered = null;
            foreach (GMapOverlay overlay in Overlays.ToList())
            {
                foreach (GMapPolygon polygon in overlay.Polygons)
                {
                    Point[] points = polygon.Points.Select(FromLatLngToLocal).ToArray();
                    if (points.Length < 3) continue;
                    g.FillPolygon(polygon.Fill, points);
                    g.DrawPolygon(polygon.Stroke, points);
                    using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        path.AddPolygon(points);
                        if (polygon.ShowToolTip && path.IsVisible(_mouse)) hovered = polygon;
                    }
                }
                foreach (GMapMarker marker in overlay.Markers)
                {
                    marker.OnRender(g, FromLatLngToLocal(marker.Position));
                }
            }
            if (hovered != null && !string.IsNullOrEmpty(hovered.ToolTipText))
            {
                SizeF size = g.MeasureString(hovered.ToolTipText, Font);
                g.FillRectangle(hovered.ToolTipFill, _mouse.X + 12, _mouse.Y + 12, size.Width + 6, size.Height + 6);
                g.DrawString(hovered.ToolTipText, Font, Brushes.Black, _mouse.X + 15, _mouse.Y + 15);
            }
            g.DrawString(CriticalMessage, Font, Brushes.OrangeRed, 8, 8);
        }
    }
}
