using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveTia {
    public class Point3D {
        public double x;
        public double y;
        public double z;

        public Point3D(double x, double y, double z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static List<Point3D> convert(IEnumerable<IEnumerable<double>> listOfList) {
            var l = new List<Point3D>();
            foreach (IEnumerable<double> sequence in listOfList) {
                // Materialize once so Count and indexing don't re-enumerate; an existing IList is
                // used directly.
                IList<double> item = sequence as IList<double> ?? sequence.ToList();
                // One bad entry aborts everything; no partial list is returned.
                if (item.Count != 3) {
                    throw new ArgumentException("CaCo: convert: please provide a list of triples");
                }
                l.Add(new Point3D(item[0], item[1], item[2]));
            }
            return l;
        }
    }
}
