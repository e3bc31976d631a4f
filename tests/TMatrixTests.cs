/*
 * Checks that TMatrix.Sample gives the asked medians, spreads and correlation, and that
 * Calculate(true) repairs a correlation matrix that Cholesky rejects.
 */
using MathLib;
using MathNet.Numerics.Statistics;
using Xunit;

namespace SotaLib.Tests;

public class TMatrixTests
{
	static double[][] Samples(TMatrix m, int n) => Enumerable.Range(0, n).Select(_ => m.Sample()).ToArray();

	static double[] Column(double[][] s, int i) => s.Select(p => p[i]).ToArray();

	[Fact]
	public void SamplesHaveTheAskedDistribution()
	{
		var corr = new double[2, 2];
		corr[1, 0] = 0.6;
		var m = new TMatrix { Mean = new[] { 10.0, 5 }, Sdev = new[] { 3.0, 1 }, Dist = new[] { 1.0, 0 }, Corr = corr, RndGen = new Random(7) };
		m.Calculate(false);
		var s = Samples(m, 5000);
		var logx = Column(s, 0).Select(x => Math.Log(x)).ToArray();
		Assert.Equal(10, Statistics.Median(Column(s, 0)), 0.3);
		// For a log-normal variable the spread of the log is sqrt(ln(1 + cv²)); a cv of 3/10 gives
		// sqrt(ln 1.09) ≈ 0.294.
		Assert.Equal(Math.Sqrt(Math.Log(1 + 0.09)), Statistics.StandardDeviation(logx), 0.01);
		Assert.Equal(5, Statistics.Mean(Column(s, 1)), 0.05);
		Assert.Equal(1, Statistics.StandardDeviation(Column(s, 1)), 0.03);
		// The correlation is applied to the normal draws, so it shows up between log x and the
		// normal column.
		Assert.Equal(0.6, Correlation.Pearson(logx, Column(s, 1)), 0.03);
	}

	[Fact]
	public void RepairsMatrixThatIsNotPositiveDefinite()
	{
		var corr = new double[3, 3];
		corr[1, 0] = corr[2, 0] = 0.9;
		corr[2, 1] = -0.9;
		var m = new TMatrix { Mean = new[] { 0.0, 0, 0 }, Sdev = new[] { 1.0, 2, 3 }, Dist = new[] { 0.0, 0, 0 }, Corr = corr, RndGen = new Random(7) };
		// The determinant is 1 − 2 × 0.729 − 3 × 0.81 = −2.888, so the matrix is not positive
		// definite and the Cholesky factor throws.
		Assert.ThrowsAny<ArgumentException>(() => m.Calculate(false));
		m.Calculate(true);
		var s = Samples(m, 5000);
		for (int i = 0; i < 3; i++)
			Assert.Equal(i + 1, Statistics.StandardDeviation(Column(s, i)), 0.1 * (i + 1));
		Assert.True(Correlation.Pearson(Column(s, 0), Column(s, 1)) > 0.3);
		Assert.True(Correlation.Pearson(Column(s, 1), Column(s, 2)) < -0.3);
	}
}
