/*
 * Tests the LeastSquares fitting routines on points whose geometry is known exactly, built in the
 * orthonormal frame U, V, N around P, so that the expected centre, direction and residuals can be
 * written down. Each fit is also given too few points and must throw ArgumentException. The
 * nonlinear solver runs through callbacks on a problem with a known zero and on one that never
 * converges. The rotation derivatives are checked against central differences, and the statistics
 * and MATLAB-style helpers are checked entry by entry, including that the helpers leave their
 * inputs unchanged.
 */
using System;
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace lsge
{
    public class LeastSquaresTests
    {
        /// <summary>
        /// A column built from its entries.
        /// </summary>
        static Matrix Col(params double[] v)
        {
            return Matrix.CreateFromColumns(new Vector[] { new Vector(v) });
        }

        /// <summary>
        /// A matrix built from its rows.
        /// </summary>
        static Matrix Rows(params double[][] rows)
        {
            return new Matrix(rows);
        }

        /// <summary>
        /// Checks a matrix entry by entry.
        /// </summary>
        static void Near(Matrix expected, Matrix actual, double tol)
        {
            // Sizes are checked first so the loop cannot index past actual; tol is an absolute
            // bound, and 0 asks for exact equality.
            Assert.Equal(expected.RowCount, actual.RowCount);
            Assert.Equal(expected.ColumnCount, actual.ColumnCount);
            for (int i = 0; i < expected.RowCount; i++)
            {
                for (int j = 0; j < expected.ColumnCount; j++)
                {
                    Assert.True(Math.Abs(expected[i, j] - actual[i, j]) <= tol,
                        $"({i},{j}): expected {expected[i, j]}, got {actual[i, j]}");
                }
            }
        }

        /// <summary>
        /// Checks that column a points along dir, up to sign.
        /// </summary>
        static void Parallel(double[] dir, Matrix a, double tol)
        {
            Vector v = a.GetColumnVector(0);
            Vector u = new Vector(dir);
            // |u·v| / (|u||v|) is the absolute cosine of the angle, so a of either sign or any
            // length passes; u = (1, 0, 0) and v = (-2, 0, 0) give 2 / 2 = 1.
            Assert.True(Math.Abs(Math.Abs(u * v) / Math.Sqrt((u * u) * (v * v)) - 1) <= tol, "not parallel");
        }

        /// <summary>
        /// m x 3 points P + c0 * U + c1 * V + c2 * N, one for each (c0, c1, c2).
        /// </summary>
        static Matrix Points(params double[][] c)
        {
            double[][] rows = new double[c.Length][];
            for (int i = 0; i < c.Length; i++)
            {
                rows[i] = new double[3];
                for (int k = 0; k < 3; k++)
                {
                    // Row i is P plus c[i] taken in the U, V, N frame, so c = (1, 0, 0) gives (1,
                    // -2, 3) + U = (5/3, -4/3, 10/3).
                    rows[i][k] = P[k] + c[i][0] * U[k] + c[i][1] * V[k] + c[i][2] * N[k];
                }
            }
            return new Matrix(rows);
        }

        static readonly double[] P = { 1, -2, 3 };
        // U, V and N are orthonormal: N = U x V.
        static readonly double[] U = { 2.0 / 3, 2.0 / 3, 1.0 / 3 };
        static readonly double[] V = { -2.0 / 3, 1.0 / 3, 2.0 / 3 };
        static readonly double[] N = { 1.0 / 3, -2.0 / 3, 2.0 / 3 };

        /// <summary>
        /// Two points, which the line and plane tests expect to be refused.
        /// </summary>
        static Matrix TwoPoints()
        {
            return Rows(new[] { 0.0, 0, 0 }, new[] { 1.0, 0, 0 });
        }

        [Fact]
        public void Ls3dlineFitsPointsOnALine()
        {
            // Two points at the centre, moved off the line by +h and -h along N, keep the fit.
            double h = 0.5;
            // The U coordinates -2, -1, 0, 0, 1, 2 and the N coordinates h, -h both average 0, so
            // the centroid is P and the two moved points sit h from the line.
            Matrix X = Points(new[] { -2.0, 0, 0 }, new[] { -1.0, 0, 0 }, new[] { 0, 0, h }, new[] { 0, 0, -h },
                new[] { 1.0, 0, 0 }, new[] { 2.0, 0, 0 });
            LeastSquares.ls3dline(X, out Matrix x0, out Matrix a, out Matrix d, out double normd);
            Near(Col(P), x0, 1e-12);
            Parallel(U, a, 1e-12);
            Near(Col(0, 0, h, h, 0, 0), d, 1e-12);
            // sqrt(2) * h is the 2-norm of the expected d: sqrt(0.25 + 0.25) ≈ 0.707 for h = 0.5.
            Assert.Equal(Math.Sqrt(2) * h, normd, 12);

            Assert.Throws<ArgumentException>(() => LeastSquares.ls3dline(TwoPoints(), out x0, out a, out d, out normd));
        }

        [Fact]
        public void LsplaneFitsPointsOnAPlane()
        {
            // Two points at the centre, moved off the plane by +h and -h along N, keep the fit.
            double h = 0.25;
            // The coordinates ±2 along U, ±1 along V and ±h along N each cancel, so the centroid
            // is P and only the first and last points leave the U, V plane.
            Matrix X = Points(new[] { 0, 0, h }, new[] { 2.0, 0, 0 }, new[] { -2.0, 0, 0 }, new[] { 0.0, 1, 0 },
                new[] { 0.0, -1, 0 }, new[] { 0, 0, -h });
            LeastSquares.lsplane(X, out Matrix x0, out Matrix a, out Matrix d, out double normd);
            Near(Col(P), x0, 1e-12);
            Parallel(N, a, 1e-12);
            // The normal's sign is free, so only |d| is fixed for the first point; the last point
            // lies on the other side and gets the opposite sign.
            Assert.Equal(h, Math.Abs(d[0, 0]), 12);
            Assert.Equal(-d[0, 0], d[5, 0], 12);
            for (int i = 1; i < 5; i++)
            {
                Assert.Equal(0, d[i, 0], 12);
            }
            // Here sqrt(2) * 0.25 ≈ 0.354.
            Assert.Equal(Math.Sqrt(2) * h, normd, 12);

            Assert.Throws<ArgumentException>(() => LeastSquares.lsplane(TwoPoints(), out x0, out a, out d, out normd));
        }

        /// <summary>
        /// Points on the circle of centre P, axis N and radius r, at the given angles in degrees,
        /// each moved by noise * sin(3i) along N and noise * cos(5i) outwards.
        /// </summary>
        static Matrix Circle(double r, double[] degrees, double noise)
        {
            double[][] rows = new double[degrees.Length][];
            for (int i = 0; i < degrees.Length; i++)
            {
                double t = degrees[i] * Math.PI / 180;
                // cos(5i) and sin(3i) use the index, not the angle, so the offsets vary from point
                // to point; with noise 0 every point lies exactly on the circle.
                double ri = r + noise * Math.Cos(5 * i);
                rows[i] = new double[3];
                for (int k = 0; k < 3; k++)
                {
                    rows[i][k] = P[k] + ri * (Math.Cos(t) * U[k] + Math.Sin(t) * V[k]) + noise * Math.Sin(3 * i) * N[k];
                }
            }
            return new Matrix(rows);
        }

        /// <summary>
        /// Nine angles spread unevenly round the whole circle, so m = 9 in the checks below.
        /// </summary>
        static readonly double[] Degrees = { 0, 40, 95, 130, 170, 215, 260, 300, 330 };

        [Fact]
        public void Ls3dcircleFitsPointsOnACircle()
        {
            // The start is P moved by (0.3, -0.2, 0.1), the axis is N tilted to a length of about
            // 0.976, and the radius guess 4.5 is off from the true 4.
            Matrix start = Col(P[0] + 0.3, P[1] - 0.2, P[2] + 0.1);
            Matrix axis = Col(N[0] + 0.1, N[1], N[2] - 0.1);
            LeastSquares.ls3dcircle(Circle(4, Degrees, 0), start, axis, 4.5, 1e-8, 1, null,
                out Matrix x0n, out Matrix an, out double rn, out Matrix d, out Matrix e, out Matrix f,
                out double sigmah, out bool conv, out Matrix Vx0n, out Matrix Van, out double urn,
                out Matrix GNlog, out Matrix a, out Matrix R0, out Matrix R);
            Assert.True(conv);
            Near(Col(P), x0n, 1e-8);
            Parallel(N, an, 1e-10);
            Assert.Equal(4, rn, 8);
            Assert.True(e.Norm2() < 1e-8 && f.Norm2() < 1e-8);

            LeastSquares.ls3dcircle(Circle(4, Degrees, 0.01), start, axis, 4.5, 1e-8, 1, null,
                out x0n, out an, out rn, out d, out e, out f, out sigmah, out conv, out Vx0n, out Van, out urn,
                out GNlog, out a, out R0, out R);
            Assert.True(conv);
            // sigmah has 2m - 6 degrees of freedom, and with points spread round the circle the
            // radius is known to about sigmah / sqrt(m).
            Assert.Equal(d.Norm2() / Math.Sqrt(2 * 9 - 6), sigmah, 12);
            Assert.True(sigmah > 0.001 && sigmah < 0.02, $"sigmah {sigmah}");
            // With m = 9 this asks for urn ≈ sigmah / 3, held to within 2%.
            Assert.True(Math.Abs(urn * 3 / sigmah - 1) < 0.02, $"urn {urn}");
            Assert.True(Vx0n[0, 0] > 0 && Van[0, 0] > 0);
            Near(Col(P), x0n, 0.02);
            Parallel(N, an, 1e-3);
            // Precision 1 rounds both values to one decimal place, so rn must round to 4.0.
            Assert.Equal(4, rn, 1);

            // Five points lying exactly on the circle, 60 degrees apart, must still be refused.
            Assert.Throws<ArgumentException>(() => LeastSquares.ls3dcircle(Circle(4, new double[] { 0, 60, 120, 180, 240 }, 0),
                start, axis, 4.5, 1e-8, 1, null, out x0n, out an, out rn, out d, out e, out f, out sigmah, out conv,
                out Vx0n, out Van, out urn, out GNlog, out a, out R0, out R));
        }

        static readonly double[] T = { 0, 0.5, 1, 1.5, 2, 3 };

        /// <summary>
        /// Residuals p0 * exp(p1 * t) - y for y = 2 * exp(-0.7 * t), and their Jacobian.
        /// </summary>
        static void Exponential(Matrix p, object[] userParams, out Matrix f, out Matrix J)
        {
            // userParams[0] is the residual count m, and only the first m times in T are used, so
            // m can be at most 6.
            int m = (int)userParams[0];
            f = new Matrix(m, 1);
            J = new Matrix(m, 2);
            for (int i = 0; i < m; i++)
            {
                double g = Math.Exp(p[1, 0] * T[i]);
                f[i, 0] = p[0, 0] * g - 2 * Math.Exp(-0.7 * T[i]);
                // Column 0 is df/dp0 = exp(p1 t) and column 1 is df/dp1 = p0 t exp(p1 t); at p =
                // (2, -0.7) every residual is 0.
                J[i, 0] = g;
                J[i, 1] = p[0, 0] * T[i] * g;
            }
        }

        /// <summary>
        /// Residuals exp(-p) twice, which never reach zero, so every Gauss-Newton step is +1.
        /// </summary>
        static void Decay(Matrix p, object[] userParams, out Matrix f, out Matrix J)
        {
            double g = Math.Exp(-p[0, 0]);
            f = Col(g, g);
            // Solving J step = -f gives -g step = -g, so the step is 1 whatever p is.
            J = Col(-g, -g);
        }

        [Fact]
        public void Nlss11SolvesACallersProblem()
        {
            Matrix tol = Col(1e-8, 1);
            LeastSquares.nlss11(Col(1, 0), tol, Exponential, new object[] { T.Length },
                out Matrix a, out Matrix f, out Matrix R, out Matrix GNlog);
            Near(Col(2, -0.7), a, 1e-8);
            // The first entry of GNlog's last row is expected to be 1 here, and 0 below once the
            // step cap is reached.
            Assert.Equal(1, GNlog[GNlog.RowCount - 1, 0]);
            Assert.True(f.Norm2() < 1e-8);

            // As many residuals as parameters is enough.
            LeastSquares.nlss11(Col(1, 0), tol, Exponential, new object[] { 2 }, out a, out f, out R, out GNlog);
            Near(Col(2, -0.7), a, 1e-8);

            // A start with no parameters, and one residual for two parameters, must both throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => LeastSquares.nlss11(new Matrix(0, 1), tol, Exponential,
                new object[] { T.Length }, out a, out f, out R, out GNlog));
            Assert.Throws<ArgumentException>(() => LeastSquares.nlss11(Col(1, 0), tol, Exponential,
                new object[] { 1 }, out a, out f, out R, out GNlog));

            // Zero tolerances run to the cap of 101 steps, and a is the point whose residuals are in f.
            LeastSquares.nlss11(Col(0), Col(0, 0), Decay, null, out a, out f, out R, out GNlog);
            Assert.Equal(0, GNlog[GNlog.RowCount - 1, 0]);
            Assert.Equal(101, a[0, 0], 9);
            // f must belong to a itself: residuals from the step before would give a ratio of e ≈
            // 2.718.
            Assert.Equal(1, f[0, 0] / Math.Exp(-a[0, 0]), 9);
        }

        [Fact]
        public void Gncc2TellsConvergence()
        {
            Matrix scale = Col(1, 1);
            LeastSquares.gncc2(1, 1 - 1e-9, Col(1e-9, -1e-9), Col(1e-9, 0), scale, 1e-6, 1,
                out Matrix c, out int iconv, out double sp, out double sg);
            Assert.Equal(1, iconv);
            // With unit scale, sp is expected to be the largest magnitude in the third argument:
            // 1e-9 here and 1 below.
            Assert.Equal(1e-9, sp);
            // A large step alone stops convergence.
            LeastSquares.gncc2(1, 1 - 1e-9, Col(1e-9, -1), Col(1e-9, 0), scale, 1e-6, 1, out c, out iconv, out sp, out sg);
            Assert.Equal(0, iconv);
            Assert.Equal(1, sp);
            // An exact zero |f| passes alone.
            LeastSquares.gncc2(1, 0, Col(1e-9, -1), Col(1, 0), scale, 1e-6, 1, out c, out iconv, out sp, out sg);
            Assert.Equal(1, iconv);
        }

        [Fact]
        public void RotationsTurnAndDifferentiate()
        {
            Matrix a = Col(-1, -2, -2);
            // a has length 3, and rot3z(a) turns it onto the positive z axis, giving (0, 0, 3).
            Near(Col(0, 0, 3), LeastSquares.rot3z(a) * a, 1e-12);

            // For (3, 4) the hypotenuse is 5, so c = 3/5 and s = 4/5, and G times (3, 4)' is (5,
            // 0).
            LeastSquares.gr(3, 4, out Matrix G, out double c, out double s);
            Assert.Equal(0.6, c, 12);
            Assert.Equal(0.8, s, 12);
            Near(Rows(new[] { 0.6, 0.8 }, new[] { -0.8, 0.6 }), G, 1e-12);
            // Here c = 1 and s = 0, so with the form of G checked above, (-5, 0) is left as it is
            // rather than turned to (5, 0).
            LeastSquares.gr(-5, 0, out G, out c, out s);
            Assert.Equal(1, c);
            Assert.Equal(0, s);

            double[] theta = { 0.3, -0.5, 0.7 };
            Matrix R0 = LeastSquares.rot3z(Col(1, 2, 2));
            LeastSquares.fgrrot3(Col(theta), R0, out Matrix R, out Matrix DR1, out Matrix DR2, out Matrix DR3);
            Matrix[] DR = { DR1, DR2, DR3 };
            // Central differences with h = 1e-6 have truncation error near h^2 = 1e-12 and
            // rounding error near 1e-16 / 1e-6 = 1e-10, both well under the 1e-8 bound.
            double h = 1e-6;
            for (int k = 0; k < 3; k++)
            {
                double[] up = (double[])theta.Clone();
                double[] down = (double[])theta.Clone();
                up[k] += h;
                down[k] -= h;
                // Only the R output of frrot3 is used.
                LeastSquares.frrot3(Col(up), R0, out Matrix Rup, out Matrix R1, out Matrix R2, out Matrix R3);
                LeastSquares.frrot3(Col(down), R0, out Matrix Rdown, out R1, out R2, out R3);
                Matrix diff = (1 / (2 * h)) * (Rup - Rdown) - DR[k];
                Assert.True(diff.Norm2() < 1e-8, $"derivative {k + 1}");
            }
        }

        [Fact]
        public void PointStatistics()
        {
            // (1 + 2 + 3 + 6) / 4 = 3.
            Assert.Equal(3, LeastSquares.Average(new Vector(new double[] { 1, 2, 3, 6 })));
            Matrix X = Rows(new[] { 4.0, 5, 1 }, new[] { 1.0, 1, 3 }, new[] { 1.0, 1, 2 });
            // Column means: (4 + 1 + 1) / 3 = 2, (5 + 1 + 1) / 3 = 7/3 and (1 + 3 + 2) / 3 = 2.
            Near(Col(2, 7 / 3.0, 2), LeastSquares.CalculateCentroid(X), 1e-12);
            // Offsets from (1, 1, 1) are (3, 4, 0), (0, 0, 2) and (0, 0, 1), with lengths 5, 2 and
            // 1.
            Assert.Equal((5 + 2 + 1) / 3.0, LeastSquares.CalculateAverageDistance(X, Col(1, 1, 1)), 12);
        }

        [Fact]
        public void MatlabStyleHelpers()
        {
            Matrix X = Rows(new[] { 1.0, 2, 3 }, new[] { 4.0, 5, 6 }, new[] { 7.0, 8, 9 });
            Matrix Y = Rows(new[] { -1.0, 2, -3 }, new[] { 4.0, -5, 6 });

            // A column becomes the square matrix with it on the diagonal, and the 2 x 3 Y gives
            // its diagonal (-1, -5) as a column.
            Near(Rows(new[] { 1.0, 0 }, new[] { 0.0, 2 }), LeastSquares.diag(Col(1, 2)), 0);
            Near(Col(-1, -5), LeastSquares.diag(Y), 0);

            // triu(X, k) keeps the entries whose column minus row is at least k: k = 1 drops the
            // main diagonal, and k = -1 clears only the entry 7.
            Near(Rows(new[] { 0.0, 2, 3 }, new[] { 0.0, 0, 6 }, new[] { 0.0, 0, 0 }), LeastSquares.triu(X, 1), 0);
            Near(Rows(new[] { 1.0, 2, 3 }, new[] { 4.0, 5, 6 }, new[] { 0.0, 8, 9 }), LeastSquares.triu(X, -1), 0);

            Matrix Z = X.GetMatrix(0, 1, 0, 2);
            // Y times Z entrywise is [-1 4 -9; 16 -25 36]; dimension 1 sums down the columns,
            // dimension 2 along the rows, and dimension 3 gives null.
            Near(Rows(new[] { 15.0, -21, 27 }), LeastSquares.dot(Y, Z, 1), 0);
            Near(Col(-6, 27), LeastSquares.dot(Y, Z, 2), 0);
            Assert.Null(LeastSquares.dot(Y, Z, 3));

            Assert.Equal(6, LeastSquares.MaxValue(Y));
            // With all entries negative the result is -1, so the maximum does not start from 0.
            Assert.Equal(-1, LeastSquares.MaxValue(Rows(new[] { -3.0, -1 })));

            // Start, step and end work as in MATLAB's a:b:c with the end included, giving a row
            // for doubles and an int array for ints.
            Near(Rows(new[] { 0.0, 0.5, 1, 1.5, 2 }), LeastSquares.MATLABInterval(0.0, 0.5, 2.0), 0);
            Assert.Equal(new int[] { 1, 3, 5, 7 }, LeastSquares.MATLABInterval(1, 2, 7));

            Near(Rows(new[] { 1.0, 2, 3 }, new[] { 4.0, 5, 6 }), LeastSquares.MatrixMathOp(Y, Math.Abs), 0);

            // Matrix's own Transpose and Array methods change it in place, so these copies show
            // that the LeastSquares versions leave Y and Z as they were.
            Matrix Ycopy = Y.Clone();
            Matrix Zcopy = Z.Clone();
            Near(Rows(new[] { -1.0, 4 }, new[] { 2.0, -5 }, new[] { -3.0, 6 }), LeastSquares.Transpose(Y), 0);
            Near(Rows(new[] { -1.0, 4, -9 }, new[] { 16.0, -25, 36 }), LeastSquares.ArrayMultiply(Y, Z), 0);
            Near(Rows(new[] { -1.0, 1, -1 }, new[] { 1.0, -1, 1 }), LeastSquares.ArrayDivide(Y, Z), 0);
            Near(Rows(new[] { 1.0, 4, 9 }, new[] { 16.0, 25, 36 }), LeastSquares.ArrayPower(Y, 2), 0);
            Near(Ycopy, Y, 0);
            Near(Zcopy, Z, 0);
        }
    }
}
