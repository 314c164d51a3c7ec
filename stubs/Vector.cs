// Stands in for Math.NET Iridium's Vector, which no registry here serves. It holds only the
// members that lsge calls.
using System.Collections;
using System.Collections.Generic;

namespace MathNet.Numerics.LinearAlgebra
{
    /// <summary>
    /// A vector of doubles that enumerates its entries.
    /// </summary>
    public class Vector : IEnumerable<double>
    {
        private readonly double[] v;

        public Vector(double[] entries)
        {
            v = (double[])entries.Clone();
        }

        public int Length
        {
            get { return v.Length; }
        }

        public double this[int i]
        {
            get { return v[i]; }
        }

        /// <summary>
        /// The entries themselves, for the Matrix builders, which copy them.
        /// </summary>
        internal double[] ToArray()
        {
            return v;
        }

        /// <summary>
        /// The dot product.
        /// </summary>
        public static double operator *(Vector a, Vector b)
        {
            double sum = 0;
            for (int i = 0; i < a.v.Length; i++)
            {
                sum += a.v[i] * b.v[i];
            }
            return sum;
        }

        /// <summary>
        /// s taken from every entry.
        /// </summary>
        public static Vector operator -(Vector a, double s)
        {
            double[] r = new double[a.v.Length];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = a.v[i] - s;
            }
            return new Vector(r);
        }

        public static Vector CrossProduct(Vector a, Vector b)
        {
            return new Vector(new double[] {
                a[1] * b[2] - a[2] * b[1],
                a[2] * b[0] - a[0] * b[2],
                a[0] * b[1] - a[1] * b[0] });
        }

        public IEnumerator<double> GetEnumerator()
        {
            return ((IEnumerable<double>)v).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
