// Stands in for Math.NET Iridium's Matrix, which no registry here serves. It holds only the
// members that lsge calls and hands the SVD, the QR, the inverse and the 2-norm on to
// MathNet.Numerics 5.0.0.
using System.Linq;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace MathNet.Numerics.LinearAlgebra
{
    /// <summary>
    /// A dense matrix of doubles. Transpose and the element-wise Array methods change it in place.
    /// </summary>
    public class Matrix
    {
        private Matrix<double> m;

        private Matrix(Matrix<double> inner)
        {
            m = inner;
        }

        public Matrix(double[][] rows) : this(DenseMatrix.OfRowArrays(rows))
        {
        }

        public Matrix(int rows, int columns) : this(new DenseMatrix(rows, columns))
        {
        }

        public Matrix(int rows, int columns, double value) : this(DenseMatrix.Create(rows, columns, value))
        {
        }

        public static Matrix CreateFromRows(Vector[] rows)
        {
            return new Matrix(DenseMatrix.OfRowArrays(rows.Select(v => v.ToArray()).ToArray()));
        }

        public static Matrix CreateFromColumns(Vector[] columns)
        {
            return new Matrix(DenseMatrix.OfColumnArrays(columns.Select(v => v.ToArray()).ToArray()));
        }

        public static Matrix Identity(int rows, int columns)
        {
            return new Matrix(Matrix<double>.Build.DenseIdentity(rows, columns));
        }

        public int RowCount
        {
            get { return m.RowCount; }
        }

        public int ColumnCount
        {
            get { return m.ColumnCount; }
        }

        public double this[int i, int j]
        {
            get { return m[i, j]; }
            set { m[i, j] = value; }
        }

        public Vector GetColumnVector(int j)
        {
            return new Vector(m.Column(j).ToArray());
        }

        public Vector GetRowVector(int i)
        {
            return new Vector(m.Row(i).ToArray());
        }

        public Matrix Clone()
        {
            return new Matrix(m.Clone());
        }

        public void Transpose()
        {
            m = m.Transpose();
        }

        public void ArrayMultiply(Matrix b)
        {
            m.PointwiseMultiply(b.m, m);
        }

        public void ArrayDivide(Matrix b)
        {
            m.PointwiseDivide(b.m, m);
        }

        public void ArrayPower(double exponent)
        {
            m.PointwisePower(exponent, m);
        }

        /// <summary>
        /// Rows i0..i1 and columns j0..j1, both ends included.
        /// </summary>
        public Matrix GetMatrix(int i0, int i1, int j0, int j1)
        {
            return new Matrix(m.SubMatrix(i0, i1 - i0 + 1, j0, j1 - j0 + 1));
        }

        public void SetMatrix(int i0, int i1, int j0, int j1, Matrix X)
        {
            m.SetSubMatrix(i0, i1 - i0 + 1, j0, j1 - j0 + 1, X.m);
        }

        /// <summary>
        /// The largest singular value.
        /// </summary>
        public double Norm2()
        {
            return m.L2Norm();
        }

        public Matrix Inverse()
        {
            return new Matrix(m.Inverse());
        }

        /// <summary>
        /// The thin SVD of an m x n matrix, m &gt;= n, taken from the SVD of its n x n R, so that no
        /// m x m factor is built: A = QR and R = U S V' give A = (QU) S V'.
        /// </summary>
        public SingularValueDecomposition SingularValueDecomposition
        {
            get
            {
                QR<double> qr = m.QR(QRMethod.Thin);
                Svd<double> svd = qr.R.Svd(true);
                return new SingularValueDecomposition(new Matrix(DenseMatrix.OfDiagonalVector(svd.S)),
                    new Matrix(qr.Q * svd.U), new Matrix(svd.VT.Transpose()));
            }
        }

        /// <summary>
        /// A matrix with fewer rows than columns is padded with zero rows first, which leaves its
        /// leading rows of R as they are.
        /// </summary>
        public QRDecomposition QRDecomposition
        {
            get
            {
                Matrix<double> a = m;
                if (a.RowCount < a.ColumnCount)
                {
                    a = a.Stack(new DenseMatrix(a.ColumnCount - a.RowCount, a.ColumnCount));
                }
                return new QRDecomposition(new Matrix(a.QR(QRMethod.Thin).R));
            }
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            return new Matrix(a.m * b.m);
        }

        public static Matrix operator *(double s, Matrix a)
        {
            return new Matrix(s * a.m);
        }

        public static Matrix operator *(Matrix a, double s)
        {
            return new Matrix(a.m * s);
        }

        public static Matrix operator +(Matrix a, Matrix b)
        {
            return new Matrix(a.m + b.m);
        }

        public static Matrix operator -(Matrix a, Matrix b)
        {
            return new Matrix(a.m - b.m);
        }

        public static Matrix operator -(Matrix a)
        {
            return new Matrix(-a.m);
        }
    }

    /// <summary>
    /// S is the n x n diagonal of singular values, U the left and V the right singular vectors.
    /// </summary>
    public class SingularValueDecomposition
    {
        public SingularValueDecomposition(Matrix s, Matrix u, Matrix v)
        {
            S = s;
            LeftSingularVectors = u;
            RightSingularVectors = v;
        }

        public Matrix S { get; }

        public Matrix LeftSingularVectors { get; }

        public Matrix RightSingularVectors { get; }
    }

    /// <summary>
    /// R is the upper triangular factor of A = QR.
    /// </summary>
    public class QRDecomposition
    {
        public QRDecomposition(Matrix r)
        {
            R = r;
        }

        public Matrix R { get; }
    }
}
