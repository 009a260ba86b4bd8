namespace Qualevex.Utilities {
    /// <summary>
    /// A point with X, Y and Z coordinates.
    /// </summary>

    public class Point3D<T> {
        public T X {
            get { return vals[0]; }
            set { vals[0] = value; }
        }
        public T Y {
            get { return vals[1]; }
            set { vals[1] = value; }
        }
        public T Z {
            get { return vals[2]; }
            set { vals[2] = value; }
        }

        /// <summary>
        /// X, Y and Z map to slots 0, 1 and 2; a new point holds default(T) in each.
        /// </summary>
        private T[] vals = new T[3];

        public Point3D() {
        }
    }
}
