/*
 * Reads standard input to its end, keeps each line that holds exactly three numbers as one point,
 * and stacks the points as rows of an m x 3 matrix. That matrix goes to the line fit, then the
 * plane fit, then the circle fit, and each result prints with six significant digits. An
 * ArgumentException from any fit prints its message and makes the exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MathNet.Numerics.LinearAlgebra;

namespace lsge
{
    /// <summary>
    /// Reads points, one "x y z" a line, from standard input and prints the line, plane and
    /// circle fitted to them.
    /// </summary>
    public class Program
    {
        public static int Main()
        {
            List<double[]> rows = new List<double[]>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A null separator array splits on any whitespace, and dropping empty entries lets
                // runs of spaces or tabs pass; lines with any other count of fields are skipped.
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 3)
                {
                    rows.Add(Array.ConvertAll(parts, p => double.Parse(p, CultureInfo.InvariantCulture)));
                }
            }
            try
            {
                Matrix X = new Matrix(rows.ToArray());
                LeastSquares.ls3dline(X, out Matrix x0, out Matrix a, out Matrix d, out double normd);
                Console.WriteLine("line: x0 = " + Column(x0) + ", a = " + Column(a) + ", normd = " + Number(normd));
                LeastSquares.lsplane(X, out x0, out a, out d, out normd);
                Console.WriteLine("plane: x0 = " + Column(x0) + ", a = " + Column(a) + ", normd = " + Number(normd));
                Matrix centroid = LeastSquares.CalculateCentroid(X);
                // a is the plane fit's a here, since lsplane overwrote the line fit's; the circle
                // starts from the centroid and the mean distance to it.
                LeastSquares.ls3dcircle(X, centroid, a, LeastSquares.CalculateAverageDistance(X, centroid), 1e-5, 1, null,
                    out Matrix x0n, out Matrix an, out double rn, out d, out Matrix e, out Matrix f,
                    out double sigmah, out bool conv, out Matrix Vx0n, out Matrix Van, out double urn,
                    out Matrix GNlog, out Matrix p, out Matrix R0, out Matrix R);
                Console.WriteLine("circle: x0n = " + Column(x0n) + ", an = " + Column(an) + ", rn = " + Number(rn)
                    + ", sigmah = " + Number(sigmah) + ", conv = " + conv + ", urn = " + Number(urn));
                return 0;
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Shows the first three entries of the first column, so c needs at least three rows.
        /// </summary>
        static string Column(Matrix c)
        {
            return "[" + Number(c[0, 0]) + " " + Number(c[1, 0]) + " " + Number(c[2, 0]) + "]";
        }

        static string Number(double v)
        {
            return v.ToString("G6", CultureInfo.InvariantCulture);
        }
    }
}
