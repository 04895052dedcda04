/*
 * Holds three mutable double coordinates and builds a list of them from nested numeric sequences,
 * where each inner sequence gives x, y and z in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveTia {
    public class CaCo {
        public double x;
        public double y;
        public double z;

        public CaCo(double x, double y, double z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static List<CaCo> convert(IEnumerable<IEnumerable<double>> listOfList) {
            var l = new List<CaCo>();
            foreach (IEnumerable<double> sequence in listOfList) {
                // Inner sequences that are not lists are copied once so counting and indexing
                // don't enumerate them again.
                IList<double> item = sequence as IList<double> ?? sequence.ToList();
                // A wrong-length triple throws, and no partial list is returned.
                if (item.Count != 3) {
                    throw new ArgumentException("CaCo: convert: please provide a list of triples");
                }
                l.Add(new CaCo(item[0], item[1], item[2]));
            }
            return l;
        }
    }
}
