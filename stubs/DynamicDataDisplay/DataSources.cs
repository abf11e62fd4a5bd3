// Stand-in for the DynamicDataDisplay charting library (no served package has it): only the data
// source members that the FENRIVIO viewer's GraphView uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    /// <summary>A series of points that tells when its data has changed.</summary>
    public interface IPointDataSource
    {
        event EventHandler DataChanged;
        IEnumerable<Point> GetPoints();
    }

    /// <summary>
    /// Points made from a sequence of values; the X and Y mappings say which coordinates the
    /// values give. A coordinate with no mapping is left NaN for a CompositeDataSource to fill.
    /// </summary>
    public class EnumerableDataSource<T> : IPointDataSource
    {
        private readonly IEnumerable<T> data;
        private Func<T, double> xMapping;
        private Func<T, double> yMapping;

        public EnumerableDataSource(IEnumerable<T> data)
        {
            this.data = data;
        }

        public event EventHandler DataChanged;

        public void SetXMapping(Func<T, double> mapping) { xMapping = mapping; }

        public void SetYMapping(Func<T, double> mapping) { yMapping = mapping; }

        public void RaiseDataChanged()
        {
            var handler = DataChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public IEnumerable<Point> GetPoints()
        {
            return data.Select(v => new Point(
                xMapping == null ? double.NaN : xMapping(v),
                yMapping == null ? double.NaN : yMapping(v)));
        }
    }

    /// <summary>Joins sources point by point: each coordinate comes from the first source that gives it.</summary>
    public class CompositeDataSource : IPointDataSource
    {
        private readonly IPointDataSource[] sources;

        public CompositeDataSource(params IPointDataSource[] sources)
        {
            this.sources = sources;
            foreach (var source in sources)
                source.DataChanged += (s, e) => { var handler = DataChanged; if (handler != null) handler(this, e); };
        }

        public event EventHandler DataChanged;

        public IEnumerable<Point> GetPoints()
        {
            return sources.Select(s => s.GetPoints()).Aggregate((a, b) => a.Zip(b, (p, q) =>
                new Point(double.IsNaN(p.X) ? q.X : p.X, double.IsNaN(p.Y) ? q.Y : p.Y)));
        }
    }
}
