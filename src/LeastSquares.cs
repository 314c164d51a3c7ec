/*
 * Fits a straight line, a plane and a circle to 3D points held as the rows of an n×3 matrix. The
 * line and plane fits subtract the centroid and take the right singular vector belonging to the
 * largest or the smallest singular value. The circle fit first rotates the data so that a starting
 * axis lies along z. It then runs the Gauss-Newton solver nlss11, which calls fg3dcircle for
 * residuals and Jacobian and gncc2 to test convergence. Rotations come from rot3z and gr, and from
 * frrot3 and drrot3 through fgrrot3, which also returns their angle derivatives.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;

namespace lsge
{
    /// <summary>
    /// Stateless: every member is static, and results pass only through return values and out
    /// parameters.
    /// </summary>
    public class LeastSquares
    {
        /// <summary>
        /// Arithmetic mean in one pass. An empty sequence gives 0/0, which is NaN for doubles.
        /// </summary>
        public static double Average(IEnumerable<double> list)
        {
            int count = 0;
            double sum = 0;
            foreach (double d in list)
            {
                count++;
                sum += d;
            }
            return sum / count;
        }

        /// <summary>
        /// Returns the means of the first three columns as a 3×1 column, the shape callers subtract
        /// from points or rotate with a 3×3 matrix.
        /// </summary>
        public static Matrix CalculateCentroid(Matrix inputPoints)
        {
            return new Matrix(new double[][] { new double[] { Average(inputPoints.GetColumnVector(0)) },
                new double[] { Average(inputPoints.GetColumnVector(1)) },
                new double[] { Average(inputPoints.GetColumnVector(2)) } });
        }

        /// <summary>
        /// Mean Euclidean distance from each row to a 3×1 origin. Points (0,0,0) and (3,4,0) with
        /// the origin at zero sum to 0 + 5, giving 2.5. With no rows the result is 0/0.
        /// </summary>
        public static double CalculateAverageDistance(Matrix inputPoints, Matrix origin)
        {
            double sum = 0;
            for (int i = 0; i < inputPoints.RowCount; i++)
            {
                sum += Math.Sqrt(
                    Math.Pow((inputPoints[i, 0] - origin[0, 0]), 2.0) +
                    Math.Pow((inputPoints[i, 1] - origin[1, 0]), 2.0) +
                    Math.Pow((inputPoints[i, 2] - origin[2, 0]), 2.0));
            }
            return sum / inputPoints.RowCount;
        }

        /// <summary>
        /// Follows MATLAB diag. A column vector becomes a square matrix with the vector on its
        /// diagonal; any other shape gives its main diagonal as a column of length min(rows,
        /// columns). So 3×1 gives 3×3 and 2×3 gives 2×1, while a 1×n row vector takes the second
        /// path and yields only X[0,0].
        /// </summary>
        public static Matrix diag(Matrix X)
        {
            Matrix result;
            if (X.ColumnCount == 1)
            {
                result = new Matrix(X.RowCount, X.RowCount);
                for (int i = 0; i < X.RowCount; i++)
                {
                    result[i, i] = X[i, 0];
                }
            }
            else
            {
                result = new Matrix(Math.Min(X.ColumnCount, X.RowCount), 1);
                for (int i = 0; i < result.RowCount; i++)
                {
                    result[i, 0] = X[i, i];
                }
            }
            return result;
        }

        /// <summary>
        /// Zeroes entries below diagonal k, so entry (i, j) is kept only when j - i &gt;= k. k = 0
        /// gives the upper triangle.
        /// </summary>
        public static Matrix triu(Matrix X, int k)
        {
            // diag holds the last row index kept in column j; it starts at -k and rises by one per
            // column. With k = 1, column 0 keeps no rows and column 1 keeps only row 0.
            int diag = -k;
            Matrix result = X.Clone();
            for (int j = 0; j < result.ColumnCount; j++)
            {
                for (int i = 0; i < result.RowCount; i++)
                {
                    if (i > diag)
                    {
                        result[i, j] = 0;
                    }
                }
                diag++;
            }
            return result;
        }

        /// <summary>
        /// MATLAB-style dot(a, b, dim) on equal-shaped matrices. Dimension 2 pairs row i of a with
        /// row i of b and returns an n×1 column; dimension 1 pairs columns and returns a 1×m row;
        /// any other value returns null. fg3dcircle uses dimension 2 to project each point's row
        /// onto a direction.
        /// </summary>
        public static Matrix dot(Matrix a, Matrix b, int dimension)
        {
            if (dimension == 2)
            {
                Matrix result = new Matrix(a.RowCount, 1);
                for (int i = 0; i < a.RowCount; i++)
                {
                    result[i, 0] = a.GetRowVector(i) * b.GetRowVector(i);
                }
                return result;
            }
            if (dimension == 1)
            {
                Matrix result = new Matrix(1, a.ColumnCount);
                for (int i = 0; i < a.ColumnCount; i++)
                {
                    result[0, i] = a.GetColumnVector(i) * b.GetColumnVector(i);
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Largest entry, seeded from a[0,0], so the matrix needs at least one element.
        /// </summary>
        public static double MaxValue(Matrix a)
        {
            double m = a[0, 0];
            for (int i = 0; i < a.RowCount; i++)
            {
                for (int j = 0; j < a.ColumnCount; j++)
                {
                    if (a[i, j] > m)
                    {
                        m = a[i, j];
                    }
                }
            }
            return m;
        }

        /// <summary>
        /// Builds the MATLAB range start:step:end as a 1×n row, and end is included when the
        /// running sum reaches it. For example, (0, 0.5, 2) gives 0, 0.5, 1, 1.5, 2. The loop stops
        /// only with a positive step when start ≤ end; start &gt; end adds no values.
        /// </summary>
        public static Matrix MATLABInterval(double start, double step, double end)
        {
            List<double> result = new List<double>();
            double curr = start;
            while (curr <= end)
            {
                result.Add(curr);
                curr += step;
            }
            return Matrix.CreateFromRows(new Vector[] { new Vector(result.ToArray()) });
        }

        /// <summary>
        /// Integer form of the same range, returned as an array; (1, 2, 6) gives 1, 3, 5.
        /// </summary>
        public static int[] MATLABInterval(int start, int step, int end)
        {
            List<int> result = new List<int>();
            int curr = start;
            while (curr <= end)
            {
                result.Add(curr);
                curr += step;
            }
            return result.ToArray();
        }

        /// <summary>
        /// These four wrappers turn the in-place Matrix operations into functions that return a
        /// result computed on a Clone of the first argument.
        /// </summary>
        public static Matrix Transpose(Matrix a)
        {
            Matrix b = a.Clone();
            b.Transpose();
            return b;
        }

        public static Matrix ArrayMultiply(Matrix a, Matrix b)
        {
            Matrix c = a.Clone();
            c.ArrayMultiply(b);
            return c;
        }

        public static Matrix ArrayDivide(Matrix a, Matrix b)
        {
            Matrix c = a.Clone();
            c.ArrayDivide(b);
            return c;
        }

        public static Matrix ArrayPower(Matrix a, double exponent)
        {
            Matrix c = a.Clone();
            c.ArrayPower(exponent);
            return c;
        }

        public delegate double SingleParamMathOp(double a);
        /// <summary>
        /// Applies op to each entry of a Clone. Callers pass Math.Cos and Math.Sin for rotation
        /// angles and Math.Abs in the convergence test.
        /// </summary>
        public static Matrix MatrixMathOp(Matrix a, SingleParamMathOp op)
        {
            Matrix result = a.Clone();
            for (int i = 0; i < result.RowCount; i++)
            {
                for (int j = 0; j < result.ColumnCount; j++)
                {
                    result[i, j] = op(result[i, j]);
                }
            }
            return result;
        }

        /// <summary>
        /// Line fit: x0 is the centroid, a the unit direction and d each point's distance to the
        /// line, with normd the 2-norm of d. The direction is the right singular vector of the
        /// centered data for the largest singular value, the direction of greatest spread.
        /// </summary>
        public static void ls3dline(Matrix X, out Matrix x0, out Matrix a, out Matrix d, out double normd)
        {
            if (X.RowCount < 3)
            {
                throw new ArgumentException("At least 3 data points required.");
            }
            x0 = CalculateCentroid(X);
            // B holds one centered row per point, so the SVD describes spread about x0.
            Matrix B = Matrix.CreateFromColumns(new Vector[] {
                    X.GetColumnVector(0) - x0[0, 0],
                    X.GetColumnVector(1) - x0[1, 0],
                    X.GetColumnVector(2) - x0[2, 0]
                });
            // diag turns S into a column of singular values, and the loop finds the index of the
            // largest; on a tie the first is kept.
            Vector q = diag(B.SingularValueDecomposition.S).GetColumnVector(0);
            int dindex = 0;
            double max = q[0];
            for (int i = 1; i < q.Length; i++)
            {
                if (q[i] > max)
                {
                    max = q[i];
                    dindex = i;
                }
            }
            // a is column dindex of the right singular vectors, a 3×1 unit vector.
            a = B.SingularValueDecomposition.RightSingularVectors.GetMatrix(
                0, B.SingularValueDecomposition.RightSingularVectors.RowCount - 1,
                dindex, dindex);
            d = new Matrix(X.RowCount, 1, 0);
            for (int i = 0; i < X.RowCount; i++)
            {
                // |(xi - x0) × a| is the perpendicular distance from point i to the line because a
                // has unit length. The 1×3 row of X is transposed to a column before x0 is
                // subtracted.
                d[i, 0] = Matrix.CreateFromColumns(new Vector[] { Vector.CrossProduct(
                    (Transpose(X.GetMatrix(i, i, 0, 2)) - x0).GetColumnVector(0),
                    a.GetColumnVector(0)) }).Norm2();
            }
            normd = d.Norm2();
        }

        /// <summary>
        /// Plane fit: x0 is the centroid, a the unit normal (the right singular vector of the
        /// smallest singular value) and d the signed distances of the points from the plane.
        /// </summary>
        public static void lsplane(Matrix X, out Matrix x0, out Matrix a, out Matrix d, out double normd)
        {
            if (X.RowCount < 3)
            {
                throw new ArgumentException("At least 3 data points required.");
            }
            x0 = CalculateCentroid(X);
            Matrix B = Matrix.CreateFromColumns(new Vector[] {
                    X.GetColumnVector(0) - x0[0, 0],
                    X.GetColumnVector(1) - x0[1, 0],
                    X.GetColumnVector(2) - x0[2, 0]
                });
            Vector q = diag(B.SingularValueDecomposition.S).GetColumnVector(0);
            int dindex = 0;
            double min = q[0];
            for (int i = 1; i < q.Length; i++)
            {
                if (q[i] < min)
                {
                    min = q[i];
                    dindex = i;
                }
            }
            a = B.SingularValueDecomposition.RightSingularVectors.GetMatrix(
                0, B.SingularValueDecomposition.RightSingularVectors.RowCount - 1,
                dindex, dindex);
            // Since B v = σ u for each singular triple, the left column times the smallest σ
            // equals B·a, which is each centered point's signed distance along the normal.
            d = B.SingularValueDecomposition.LeftSingularVectors.GetMatrix(
                0, B.SingularValueDecomposition.LeftSingularVectors.RowCount - 1,
                dindex, dindex) * min;
            normd = d.Norm2();
        }

        /// <summary>
        /// Fits a circle in 3D from starting center x0, axis a0 and radius r0, with optional
        /// per-point weights w. Outputs are center x0n, axis an and radius rn, plus radial
        /// residuals e, axial residuals f and distances d. It also returns the noise estimate
        /// sigmah, the convergence flag conv, covariances Vx0n and Van, the radius uncertainty urn,
        /// the solver log GNlog, the raw parameters a, the fixed rotation R0 and the triangular
        /// factor R.
        /// </summary>
        public static void ls3dcircle(
            Matrix X, Matrix x0, Matrix a0, double r0, double tolp, double tolg,
            Matrix w, out Matrix x0n, out Matrix an, out double rn, out Matrix d,
            out Matrix e, out Matrix f, out double sigmah, out bool conv,
            out Matrix Vx0n, out Matrix Van, out double urn, out Matrix GNlog,
            out Matrix a, out Matrix R0, out Matrix R)
        {
            // Two residuals per point and six parameters: at least six points keep the degrees of
            // freedom 2m - 6 used below positive.
            if (X.RowCount < 6)
            {
                throw new ArgumentException("At least 6 data points required.");
            }
            if (w == null)
            {
                w = new Matrix(X.RowCount, 1, 1);
            }
            Matrix centroid = CalculateCentroid(X);
            // R0 rotates a0 onto +z, so in the rotated frame the starting axis is z and both
            // starting tilt angles are zero.
            R0 = rot3z(a0);
            Matrix cbar = R0 * centroid;
            Matrix x0bar = R0 * x0;
            // Multiplying the rows of X by R0' applies R0 to each point as a column.
            Matrix Xbar = X * Transpose(R0);
            double dz = cbar[2, 0] - x0bar[2, 0];
            // Bi is the starting center moved along z to the centroid's height. For example, x0bar
            // (1,2,0) and a cbar z of 5 give Bi = (1,2,5).
            Matrix Bi = x0bar + dz * Matrix.CreateFromColumns(new Vector[] {
                new Vector(new double[]{0,0,1})});
            // Fid holds the rotated points relative to Bi, and the solver works only in this local
            // frame.
            Matrix Fid = Xbar - new Matrix(X.RowCount, 1, 1) * Transpose(Bi);
            // Starting parameters are offset (0,0,0) from Bi, both angles 0 and radius r0, in the
            // order fg3dcircle reads them.
            Matrix ai = Matrix.CreateFromColumns(new Vector[] {
                new Vector(new double[]{0,0,0,0,0,r0})});
            Matrix tol = Matrix.CreateFromColumns(new Vector[] { new Vector(new double[] { tolp, tolg }) });
            nlss11(ai, tol, fg3dcircle, new object[] { Fid, w }, out a, out Matrix eout, out R, out GNlog);
            // fg3dcircle stacks the m radial residuals above the m axial ones, so the two halves
            // of eout are split here.
            e = eout.GetMatrix(0, X.RowCount - 1, 0, 0);
            f = eout.GetMatrix(X.RowCount, 2 * X.RowCount - 1, 0, 0);
            // d is each point's total distance from the circle, √(e² + f²); a radial residual of 3
            // and an axial one of 4 give 5.
            d = ArrayPower(ArrayMultiply(e, e) + ArrayMultiply(f, f), 0.5);
            rn = a[5, 0];
            // pi1 is rebuilt from the fitted angles with the third angle 0, as in fg3dcircle, and
            // its angle derivatives are kept for the covariance.
            fgrrot3(Matrix.CreateFromColumns(new Vector[] {
                    new Vector(new double[]{a[3,0],a[4,0],0})}), null,
                out Matrix pi1, out Matrix dpi1dphi1, out Matrix dpi1dphi2, out Matrix dpi1dk);
            // The fitted axis is pi1' e3 in the rotated frame, and R0' brings it back to the
            // original frame.
            an = Transpose(R0) * Transpose(pi1) * Matrix.CreateFromColumns(new Vector[]
            {
                new Vector(new double[]{0,0,1})
            });
            // The center is Bi plus the fitted offset, rotated back the same way.
            x0n = Transpose(R0) * (Bi + Matrix.CreateFromColumns(new Vector[]{
                new Vector(new double[]{a[0,0],a[1,0],a[2,0]})}));
            // The last GNlog row begins with nlss11's iconv, which is 1 only when gncc2 accepted a
            // step.
            int r = GNlog.RowCount;
            if (GNlog[r - 1, 0] == 0)
                conv = false;
            else
                conv = true;
            // M is 2m residuals minus 6 parameters. With 10 points M is 14, and sigmah is the
            // residual norm divided by √14.
            int M = 2 * X.RowCount - 6;
            sigmah = d.Norm2() / Math.Sqrt(M);
            // F is the 7×6 Jacobian of the outputs (3 center, 3 axis, 1 radius) with respect to
            // the 6 parameters. It holds R0' for the offsets, the axis derivatives for the two
            // angles, and 1 for the radius.
            Matrix F = new Matrix(7, 6, 0);
            F.SetMatrix(0, 2, 0, 0, Transpose(R0) * Matrix.CreateFromColumns(new Vector[] {
                new Vector(new double[]{1,0,0})}));
            F.SetMatrix(0, 2, 1, 1, Transpose(R0) * Matrix.CreateFromColumns(new Vector[] {
                new Vector(new double[]{0,1,0})}));
            F.SetMatrix(0, 2, 2, 2, Transpose(R0) * Matrix.CreateFromColumns(new Vector[] {
                new Vector(new double[]{0,0,1})}));
            F.SetMatrix(3, 5, 3, 3, Transpose(R0) * Transpose(dpi1dphi1) * Matrix.CreateFromColumns(new Vector[] {
                new Vector(new double[]{0,0,1})}));
            F.SetMatrix(3, 5, 4, 4, Transpose(R0) * Transpose(dpi1dphi2) * Matrix.CreateFromColumns(new Vector[] {
                new Vector(new double[]{0,0,1})}));
            F[6, 5] = 1;
            // Since R'R equals J'J for the QR factor, G'G = sigmah² F (J'J)^-1 F' is the
            // propagated covariance of the outputs. Its blocks give Vx0n and Van, and its last
            // diagonal entry gives the radius variance.
            Matrix G = Transpose(R).Inverse() * (sigmah * Transpose(F));
            Matrix V = Transpose(G) * G;
            Vx0n = V.GetMatrix(0, 2, 0, 2);
            Van = V.GetMatrix(3, 5, 3, 5);
            urn = Math.Sqrt(V[6, 6]);
        }

        /// <summary>
        /// Returns the rotation U with U·a = (0, 0, |a|). P, built from the Givens pair of (a1,
        /// a2), turns a into the x-z plane, leaving cosphi as its z part. Q, built from the pair of
        /// (a0, cosphi), turns that onto +z. For a = (1,0,0), P leaves it unchanged, cosphi is 0,
        /// cin1 = 1 and sin1 = 0, and Q sends it to (0,0,1).
        /// </summary>
        public static Matrix rot3z(Matrix a)
        {
            gr(a[1, 0], a[2, 0], out Matrix T, out double c, out double s);
            Matrix P = new Matrix(new double[][]
            {
            new double[] {1,0,0},
            new double[] {0,s,-c},
            new double[] {0,c,s}
            });
            double cosphi = c * a[1, 0] + s * a[2, 0];
            gr(a[0, 0], cosphi, out T, out double cin1, out double sin1);
            // gr's pair may carry either sign. Negating both keeps the rotation valid and makes
            // the final z component +|a| rather than -|a|.
            if ((cin1 * a[0, 0] + sin1 * cosphi) < 0)
            {
                cin1 = -cin1;
                sin1 = -sin1;
            }
            Matrix Q = new Matrix(new double[][]
            {
            new double[] {sin1,0,-cin1},
            new double[] {0,1,0},
            new double[] {cin1,0,sin1}
            });
            return Q * P;
        }

        /// <summary>
        /// Givens rotation: c x + s y = ±√(x² + y²) and -s x + c y = 0, so U sends (x, y) to (±r,
        /// 0). Dividing by the larger magnitude keeps eta within [-1, 1]. Example: x = 3, y = 4
        /// takes the second branch, giving eta = 0.75, s = 0.8 and c = 0.6, and U(3,4) = (5,0). y =
        /// 0, x = y = 0 included, gives the identity.
        /// </summary>
        public static void gr(double x, double y, out Matrix U, out double c, out double s)
        {
            if (y == 0)
            {
                c = 1;
                s = 0;
            }
            else if (Math.Abs(y) >= Math.Abs(x))
            {
                double eta = x / y;
                s = 1 / Math.Sqrt(1 + eta * eta);
                c = eta * s;
            }
            else
            {
                double eta = y / x;
                c = 1 / Math.Sqrt(1 + eta * eta);
                s = eta * c;
            }
            U = Matrix.CreateFromRows(new Vector[] {
                new Vector(new double[] {c,s}),
                new Vector(new double[] {-s,c})});
        }

        /// <summary>
        /// Composes R = R3·R2·R1·R0 from three angles, and forms each partial derivative by
        /// swapping one factor for its derivative. R0 defaults to the identity. theta needs three
        /// entries, because all three factors are used.
        /// </summary>
        public static void fgrrot3(Matrix theta, Matrix R0, out Matrix R, out Matrix DR1, out Matrix DR2, out Matrix DR3)
        {
            if (R0 == null)
            {
                R0 = Matrix.Identity(3, 3);
            }
            frrot3(theta, R0, out R, out Matrix R1, out Matrix R2, out Matrix R3);
            drrot3(R1, R2, R3, out Matrix dR1, out Matrix dR2, out Matrix dR3);
            DR1 = R3 * R2 * dR1 * R0;
            DR2 = R3 * dR2 * R1 * R0;
            DR3 = dR3 * R2 * R1 * R0;
        }

        /// <summary>
        /// R1, R2 and R3 rotate about x, y and z by theta[0], theta[1] and theta[2]. Only as many
        /// factors as theta has rows are built, each new one multiplies on the left, and U0
        /// multiplies on the right.
        /// </summary>
        public static void frrot3(Matrix theta, Matrix U0, out Matrix R, out Matrix R1, out Matrix R2, out Matrix R3)
        {
            Matrix cth = MatrixMathOp(theta, Math.Cos);
            Matrix sth = MatrixMathOp(theta, Math.Sin);
            R1 = R2 = R3 = null;
            R = R1;
            if (theta.RowCount > 0)
            {
                R1 = Matrix.CreateFromRows(new Vector[] {
                    new Vector(new double[3] { 1,0,0 }),
                    new Vector(new double[3] { 0,cth[0,0],-sth[0,0] }),
                    new Vector(new double[3] { 0,sth[0,0], cth[0,0] }) }
                );
                R = R1;
            }
            if (theta.RowCount > 1)
            {
                R2 = Matrix.CreateFromRows(new Vector[] {
                    new Vector(new double[3] { cth[1,0],0,sth[1,0] }),
                    new Vector(new double[3] { 0,1,0 }),
                    new Vector(new double[3] { -sth[1,0] ,0,cth[1,0]}) }
                );
                R = R2 * R;
            }
            if (theta.RowCount > 2)
            {
                R3 = Matrix.CreateFromRows(new Vector[] {
                    new Vector(new double[3] { cth[2,0],-sth[2,0],0 }),
                    new Vector(new double[3] { sth[2,0],cth[2,0],0 }),
                    new Vector(new double[3] { 0,0,1}) }
                );
                R = R3 * R;
            }
            if (U0 != null)
            {
                R = R * U0;
            }
        }

        /// <summary>
        /// Derivative of each elementary rotation with respect to its angle, read from the cosine
        /// and sine stored in the rotation itself. In R1, [1,1] is cos and [2,1] is sin, so dR1 has
        /// rows (0,0,0), (0,-sin,-cos) and (0,cos,-sin). A null rotation gives a null derivative.
        /// </summary>
        public static void drrot3(Matrix R1, Matrix R2, Matrix R3, out Matrix dR1, out Matrix dR2, out Matrix dR3)
        {
            if (R1 != null)
            {
                dR1 = Matrix.CreateFromRows(new Vector[] {
                    new Vector(new double[]{0,0,0}),
                    new Vector(new double[]{0, -R1[2, 1],-R1[1, 1]}),
                    new Vector(new double[]{0,R1[1,1],-R1[2,1]} ) });
            }
            else
                dR1 = null;
            if (R2 != null)
            {
                dR2 = Matrix.CreateFromRows(new Vector[] {
                    new Vector(new double[]{-R2[0, 2],0,R2[0,0]}),
                    new Vector(new double[]{0,0,0}),
                    new Vector(new double[]{-R2[0,0],0,-R2[0,2]} ) });
            }
            else
                dR2 = null;
            if (R3 != null)
            {
                dR3 = Matrix.CreateFromRows(new Vector[] {
                    new Vector(new double[]{-R3[1, 0],-R3[0,0],0}),
                    new Vector(new double[]{R3[0, 0],-R3[1,0],0}),
                    new Vector(new double[]{0,0,0} ) });
            }
            else
                dR3 = null;
        }

        /// <summary>
        /// Residual callback: for parameters a it returns the residual column f and the Jacobian J,
        /// with one row per residual and one column per parameter.
        /// </summary>
        public delegate void fgProc(Matrix a, object[] userParams, out Matrix f, out Matrix J);
        /// <summary>
        /// Gauss-Newton solver. Each pass solves the linearized step from the QR factor of [J | f],
        /// evaluates the trial point and tests it with gncc2. tol[0] is the relative tolerance and
        /// tol[1] the scale of |f|. Each GNlog row is (iteration, |f|, scaled step, scaled
        /// gradient), and a final row (iconv, |f| at the returned point, 0, 0) is added.
        /// </summary>
        public static void nlss11(Matrix ai, Matrix tol, fgProc fguser, object[] userParams,
            out Matrix a, out Matrix f, out Matrix R, out Matrix GNlog)
        {
            Matrix x0 = ai;
            int n = x0.RowCount;
            if (n == 0)
            {
                throw new ArgumentException("Empty vector of parameter estimates.");
            }
            // The iteration cap is 100 + ⌈√n⌉, which is 103 for six parameters.
            int itstop = 100 + (int)(Math.Ceiling(Math.Sqrt(n)));
            int iconv = 0;
            int it = 0;
            // ddis is the lambda threshold below which the step is shortened.
            double ddis = 0.01;
            List<Vector> logRows = new List<Vector>();
            Matrix FX, J;
            Matrix DX = null;
            int npar = 0;
            int NX;
            double fx;
            double fx1 = 0;
            double SP;
            double SG;
            Matrix scale = null;
            Matrix RFX, JFX;
            Matrix FX1 = null;
            Matrix F, H, G, x1 = null;
            Matrix predicted = null;
            R = null;
            GNlog = null;
            while (it < itstop && iconv == 0)
            {
                fguser(x0, userParams, out FX, out J);
                if (it == 0)
                {
                    // scale holds the 2-norm of each Jacobian column at the start point and stays
                    // fixed. gncc2 multiplies the step by it and divides the gradient by it.
                    npar = J.ColumnCount;
                    scale = new Matrix(npar, 1, 0);
                    for (int i = 0; i < npar; i++)
                    {
                        scale[i, 0] = J.GetMatrix(0, J.RowCount - 1, i, i).Norm2();
                    }
                }
                NX = FX.RowCount;
                if (it == 0)
                {
                    // Checked only on the first pass: with fewer residuals than parameters the
                    // step is undetermined.
                    if (NX < n)
                    {
                        throw new ArgumentException("Number of observation less than number of parameters");
                    }
                }
                fx = FX.Norm2();
                // A QR of J with f appended as an extra column yields R and Q'f together. The
                // top-left npar×npar block is R, and the top npar entries of the last column are
                // F.
                JFX = new Matrix(J.RowCount, J.ColumnCount + FX.ColumnCount);
                JFX.SetMatrix(0, J.RowCount - 1, 0, J.ColumnCount - 1, J);
                JFX.SetMatrix(0, J.RowCount - 1, J.ColumnCount, J.ColumnCount + FX.ColumnCount - 1, FX);
                RFX = JFX.QRDecomposition.R;
                // R is overwritten each pass, so the returned R is the factor at the last x0,
                // taken before the final step.
                R = RFX.GetMatrix(0, npar - 1, 0, npar - 1);
                F = RFX.GetMatrix(0, npar - 1, npar, npar);
                // DX = -R^-1 F minimizes |J·DX + f|, the Gauss-Newton step.
                H = (-R).Inverse();
                DX = H * F;
                // G = 2R'F is the gradient of |f|^2, and G'DX is the predicted change along the step,
                // which is negative for a descent step.
                G = 2 * Transpose(R) * F;
                predicted = Transpose(G) * DX;
                x1 = x0 + DX;
                it++;
                // Only the residual norm fx1 is used from this evaluation at the trial point.
                fguser(x1, userParams, out FX1, out Matrix J1);
                fx1 = FX1.Norm2();
                gncc2(fx, fx1, DX, G, scale, tol[0, 0], tol[1, 0], out Matrix c, out iconv, out SP, out SG);
                // Once converged, x0 is left as is, and the trial point x1 = x0 + DX is returned.
                if (iconv != 1)
                {
                    // lambda compares the actual change fx1^2 - fx^2 with the predicted change. When
                    // it falls below ddis, the step is shortened to smu*DX, never below 1e-3 of it.
                    double lambda = (new Matrix(1, 1, (fx1 - fx) * (fx1 + fx)) * predicted.Inverse())[0, 0];
                    if (lambda < ddis)
                    {
                        // For example, lambda = 0 gives half a step and lambda = -1 a quarter.
                        double smu = Math.Max(1e-3, 1 / (2 * (1 - lambda)));
                        x0 = x0 + smu * DX;
                    }
                    else
                    {
                        x0 = x0 + DX;
                    }
                }
                // The logged |f| is the value at x0 for this pass, before the step.
                logRows.Add(new Vector(new double[] { it, fx, SP, SG }));
            }
            // The returned a is the last trial point x1, whose residuals are returned in f.
            a = x1;
            f = FX1;
            logRows.Add(new Vector(new double[] { iconv, fx1, 0, 0 }));
            GNlog = Matrix.CreateFromRows(logRows.ToArray());
        }
        
        /// <summary>
        /// Convergence test. Each c entry is a ratio, and any ratio below 1 counts as passed.
        /// c[0..2] compare the scaled step, the change in |f| and the scaled gradient with powers
        /// of tolr, and all three must pass together. c[3] and c[4] compare |f| and the gradient
        /// with thresholds built from the machine epsilon 2^-52 and pass alone.
        /// </summary>
        public static void gncc2(double f0, double f1, Matrix p, Matrix g, Matrix scale, double tolr, double scalef,
            out Matrix c, out int iconv, out double sp, out double sg)
        {
            iconv = 0;
            // sp is the largest |p_i·scale_i| and sg the largest |g_i/scale_i|, so step and
            // gradient are measured in units fixed by the first Jacobian's column norms.
            Matrix Pnrm = MatrixMathOp(ArrayMultiply(p, scale), Math.Abs);
            sp = MaxValue(Pnrm);
            Matrix Gnrm = MatrixMathOp(ArrayDivide(g, scale), Math.Abs);
            sg = MaxValue(Gnrm);

            c = new Matrix(1, 5);
            double diff = f0 - f1;
            // With tolr = 1e-6 and scalef = 1, tolr^0.7 is about 6.3e-5. c[0] then passes when
            // each scaled step entry is below that, and c[1] when |f| changed by less than 1e-6.
            c[0, 0] = sp / (scalef * Math.Pow(tolr, 0.7));
            c[0, 1] = Math.Abs(diff) / (tolr * scalef);
            c[0, 2] = sg / (Math.Pow(tolr, 0.7) * scalef);

            // eps^0.7 is about 1.1e-11, so with scalef = 1, c[3] passes only when |f| at the trial
            // point is below that.
            double eps = Math.Pow(2, -52);
            c[0, 3] = f1 / (scalef * Math.Pow(eps, 0.7));
            c[0, 4] = sg / (Math.Pow(eps, 0.7) * scalef);
            // The tests run in order and return at the first pass, but all five c entries are
            // already filled.
            if (c[0, 0] < 1 && c[0, 1] < 1 && c[0, 2] < 1)
            {
                iconv = 1;
                return;
            }
            if (c[0, 3] < 1)
            {
                iconv = 1;
                return;
            }
            if (c[0, 4] < 1)
            {
                iconv = 1;
            }
        }

        /// <summary>
        /// Residuals and Jacobian of a circle for nlss11. a holds the center offset (u0, v0, w0),
        /// two tilt angles and the radius k. userParams[0] holds the m×3 points and userParams[1],
        /// if present, an m×1 weight column. Each point gives a weighted radial residual, its
        /// distance from the axis minus k, and a weighted axial residual, its height off the
        /// circle's plane. f stacks all radial above all axial, 2m×1, and J is 2m×6 in the same
        /// order.
        /// </summary>
        public static void fg3dcircle(Matrix a, object[] userParams, out Matrix f, out Matrix J)
        {
            Matrix mincoords = (Matrix)userParams[0];
            int m = mincoords.RowCount;
            Matrix o = new Matrix(m, 1, 1);
            Matrix zero = new Matrix(m, 1, 0);
            Matrix w = userParams.Length > 1 ? (Matrix)userParams[1] : o.Clone();
            double u0 = a[0, 0];
            double v0 = a[1, 0];
            double w0 = a[2, 0];
            double phi1 = a[3, 0];
            double phi2 = a[4, 0];
            double k = a[5, 0];
            // The third angle is fixed at 0, so R3 is the identity and pi1 = R2(phi2)·R1(phi1).
            fgrrot3(Matrix.CreateFromColumns(new Vector[] {
                new Vector(new double[]{phi1,phi2,0})}),
                null, out Matrix pi1, out Matrix dpi1dphi1, out Matrix dpi1dphi2, out Matrix dpi1dk);
            // Each row becomes pi1·(x_i - c) for center c: the point in the circle's own frame,
            // where the axis is z.
            Matrix mcoorddiff = (mincoords - o * (Matrix.CreateFromRows(
                new Vector[] {new Vector(new double[] { u0,v0,w0}) }))) * Transpose(pi1);
            Matrix x1 = mcoorddiff.GetMatrix(0, mcoorddiff.RowCount - 1, 0, 0);
            Matrix x2 = mcoorddiff.GetMatrix(0, mcoorddiff.RowCount - 1, 1, 1);
            // rxy is each point's distance from the axis; a row (3, 4, h) gives 5.
            Matrix rxy = ArrayPower(ArrayMultiply(x1, x1) + ArrayMultiply(x2, x2), 0.5);

            // Each pout row is the unit in-plane direction from the axis to the point, (0.6, 0.8,
            // 0) in that example, so its dot product with the row gives rxy back.
            Matrix pout = Matrix.CreateFromColumns(new Vector[] { 
                ArrayDivide(x1, rxy).GetColumnVector(0),
                ArrayDivide(x2, rxy).GetColumnVector(0),
                zero.GetColumnVector(0)  });
            Matrix radial = dot(mcoorddiff, pout, 2);
            // Subtracting k gives the radial residual, 5 - k in the example.
            radial -= new Matrix(radial.RowCount, radial.ColumnCount, k);
            Matrix F1 = ArrayMultiply(w, radial);
            // F2 is m rows of (0, 0, 1), so the dot product picks out each point's z coordinate,
            // the axial residual.
            Matrix F2 = new Matrix(m, 3);
            F2.SetMatrix(0, m - 1, 0, 1, new Matrix(m, 2, 0));
            F2.SetMatrix(0, m - 1, 2, 2, o);
            Matrix axial = dot(mcoorddiff, F2, 2);
            axial = ArrayMultiply(w, axial);
            f = new Matrix(F1.RowCount + axial.RowCount, F1.ColumnCount);
            f.SetMatrix(0, F1.RowCount - 1, 0, F1.ColumnCount - 1, F1);
            f.SetMatrix(F1.RowCount, F1.RowCount + axial.RowCount - 1, 0, axial.ColumnCount - 1, axial);
            // Each derivative of the frame coordinates is projected onto pout for the radial rows,
            // because the gradient of rxy is that unit direction, and onto (0,0,1) for the axial
            // rows.
            Matrix Ju0 = new Matrix(m, 6, 0);
            Matrix Juw = new Matrix(m, 6, 0);
            // Moving the center by e1 changes every frame row by pi1·(-e1), the same for all
            // points, so o times its transpose repeats that row m times.
            Ju0.SetMatrix(0, Ju0.RowCount - 1, 0, 0, 
                dot(o * Transpose(pi1 * Matrix.CreateFromColumns(new Vector[] { new Vector(new double[] {-1,0,0 })})),pout, 2));
            Juw.SetMatrix(0, Juw.RowCount - 1, 0, 0,
                dot(o * Transpose(pi1 * Matrix.CreateFromColumns(new Vector[] { new Vector(new double[] {-1,0,0 }) })), F2, 2));
            Ju0.SetMatrix(0, Ju0.RowCount - 1, 1, 1,
                dot(o * Transpose(pi1 * Matrix.CreateFromColumns(new Vector[] { new Vector(new double[] {0,-1,0 }) })), pout, 2));
            Juw.SetMatrix(0, Juw.RowCount - 1, 1, 1, dot(o * Transpose(pi1 * Matrix.CreateFromColumns(new Vector[] { new Vector(new double[] { 0,-1,0 }) })), F2, 2));
            Ju0.SetMatrix(0, Ju0.RowCount - 1, 2, 2,
                dot(o * Transpose(pi1 * Matrix.CreateFromColumns(new Vector[] { new Vector(new double[] {0,0,-1 }) })), pout, 2));
            Juw.SetMatrix(0, Juw.RowCount - 1, 2, 2,
                dot(o * Transpose(pi1 * Matrix.CreateFromColumns(new Vector[] { new Vector(new double[] { 0, 0, -1 }) })), F2, 2));
            // For the angles, the point-minus-center rows are multiplied by the transposed
            // derivative of pi1 in place of pi1 itself.
            Ju0.SetMatrix(0, Ju0.RowCount - 1, 3, 3,
                dot((mincoords - o * (Matrix.CreateFromRows(new Vector[] { new Vector(new double[] { u0,v0,w0 }) })))*Transpose(dpi1dphi1), pout, 2));
            Juw.SetMatrix(0, Juw.RowCount - 1, 3, 3,
                dot((mincoords - o * (Matrix.CreateFromRows(new Vector[] { new Vector(new double[] { u0,v0,w0 }) }))) * Transpose(dpi1dphi1), F2, 2));
            Ju0.SetMatrix(0, Ju0.RowCount - 1, 4, 4,
                dot((mincoords- o*(Matrix.CreateFromRows(new Vector[] { new Vector(new double[] { u0, v0, w0 }) }))) * Transpose(dpi1dphi2), pout, 2));
            Juw.SetMatrix(0, Juw.RowCount - 1, 4, 4,
                dot((mincoords- o*(Matrix.CreateFromRows(new Vector[] { new Vector(new double[] { u0, v0, w0 }) }))) * Transpose(dpi1dphi2), F2, 2));
            // The radial residual falls by one per unit of k, and k has no effect on the axial
            // one.
            Ju0.SetMatrix(0, Ju0.RowCount - 1, 5, 5, -1 * o);
            Juw.SetMatrix(0, Juw.RowCount - 1, 5, 5, zero);
            // Left-multiplying by diag(w) scales row i by w_i, the same weights already applied to
            // f.
            Matrix wl = diag(w);
            Ju0 = wl * Ju0;
            Juw = wl * Juw;
            J = new Matrix(Ju0.RowCount + Juw.RowCount, Ju0.ColumnCount);
            J.SetMatrix(0, Ju0.RowCount - 1, 0, Ju0.ColumnCount - 1, Ju0);
            J.SetMatrix(Ju0.RowCount, Ju0.RowCount + Juw.RowCount - 1, 0, Juw.ColumnCount - 1, Juw);
        }
    }
}
