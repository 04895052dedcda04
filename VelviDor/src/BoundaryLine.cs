/*
 * Groups a point with a flag and a 16-bit object id.
 */
using System.Drawing;

namespace VelviDor
{
    struct BoundaryLine
    {
        public Point p;
        public bool down;
        public ushort objId;
    }
}
