using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace MathLib;

/// <summary>
/// Multivariate distribution of correlated parameters, each normal (Dist 0) or log-normal with its
/// median at Mean (Dist 1).
/// </summary>
public class TMatrix
{
	public double[] Mean;
	public double[] Sdev;
	public double[] Dist;
	public double[,] Corr;	// lower triangle, null when uncorrelated
	public Random RndGen;

	private Matrix<double> chol;

	/// <summary>
	/// Builds the correlation matrix and its Cholesky factor; with pd true a matrix that is not
	/// positive definite is first made so.
	/// </summary>
	public void Calculate(bool pd)
	{
		int n = Mean.Length;
		var r = Matrix<double>.Build.DenseIdentity(n);
		if (Corr != null)
			for (int i = 0; i < n; i++)
				for (int j = 0; j < i; j++)
					r[i, j] = r[j, i] = Corr[i, j];
		if (pd)
		{
			// raise the eigenvalues to a small floor, then rescale to unit diagonal
			const double floor = 1e-6;
			var evd = r.Evd(Symmetricity.Symmetric);
			if (evd.EigenValues.Real().Minimum() < floor)
			{
				var d = Matrix<double>.Build.DiagonalOfDiagonalVector(evd.EigenValues.Real().PointwiseMaximum(floor));
				r = evd.EigenVectors * d * evd.EigenVectors.Transpose();
				var s = r.Diagonal().PointwiseSqrt();
				r = r.PointwiseDivide(s.OuterProduct(s));
			}
		}
		chol = r.Cholesky().Factor;
	}

	public double[] Sample()
	{
		var u = new double[Mean.Length];
		Normal.Samples(RndGen, u, 0, 1);
		var z = chol * Vector<double>.Build.DenseOfArray(u);
		var p = new double[Mean.Length];
		for (int i = 0; i < p.Length; i++)
		{
			if (Dist[i] == 1)
				p[i] = Mean[i] * Math.Exp(Math.Sqrt(Math.Log(1 + Math.Pow(Sdev[i] / Mean[i], 2))) * z[i]);
			else
				p[i] = Mean[i] + Sdev[i] * z[i];
		}
		return p;
	}
}

public static class TMatrixExtensions
{
	public static double[] GetRow(this double[,] m, int row) =>
		Enumerable.Range(0, m.GetLength(1)).Select(j => m[row, j]).ToArray();
}
