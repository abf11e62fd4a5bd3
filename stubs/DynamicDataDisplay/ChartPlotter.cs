// Stand-in for the DynamicDataDisplay charting library (no served package has it): a plain
// plotter that draws each added series as a line inside its Visible rectangle.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace Microsoft.Research.DynamicDataDisplay
{
    public class ChartPlotter : FrameworkElement
    {
        private readonly List<KeyValuePair<IPointDataSource, Pen>> graphs = new List<KeyValuePair<IPointDataSource, Pen>>();
        private Rect visible = Rect.Empty;

        public ChartPlotter()
        {
            ClipToBounds = true;
        }

        /// <summary>
        /// The data area shown, in data coordinates. While it is not set, it fits all the points.
        /// </summary>
        public Rect Visible
        {
            get { return visible.IsEmpty ? DataBounds() : visible; }
            set { visible = value; InvalidateVisual(); }
        }

        public void AddLineGraph(IPointDataSource source, Color color, double thickness, string description)
        {
            graphs.Add(new KeyValuePair<IPointDataSource, Pen>(source, new Pen(new SolidColorBrush(color), thickness)));
            source.DataChanged += (s, e) => InvalidateVisual();
            InvalidateVisual();
        }

        private Rect DataBounds()
        {
            var bounds = Rect.Empty;
            foreach (var graph in graphs)
                foreach (var p in graph.Key.GetPoints())
                    bounds.Union(p);
            return bounds;
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
            var area = Visible;
            if (area.IsEmpty || area.Width <= 0 || area.Height <= 0)
                return;

            foreach (var graph in graphs)
            {
                var points = graph.Key.GetPoints()
                    .Select(p => new Point((p.X - area.X) / area.Width * ActualWidth,
                                           (area.Bottom - p.Y) / area.Height * ActualHeight))
                    .ToList();
                for (int i = 1; i < points.Count; i++)
                    dc.DrawLine(graph.Value, points[i - 1], points[i]);
            }
        }
    }
}
