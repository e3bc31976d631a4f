/*
 * Runs SotaServer.Simulate on adult and child inputs built by Adult and Child, with Method 0 in
 * the population tests and 1 in the Monte Carlo ones. It checks diagnostics, dose times, table
 * shape, confidence bands, effect columns, error messages and steady-state averages against values
 * worked out by hand. Each test builds its own input, so no state is shared between tests.
 */
using SotaLib;
using Xunit;

namespace SotaLib.Tests;

public class SotaServerTests
{
	/// <summary>
	/// Columns follow TRegimen: Road, Dose, Tint, Tinf, Ndos, Tdel. The zero Ndos of the last row
	/// comes back as a count derived from the half-life, as PopulationInitiation checks.
	/// </summary>
	static readonly double[,] Initiation = { { 0, 75, 0, 1, 1, 4 }, { 1, 80, 12, 0, 0, 0 } };
	static readonly double[,] Escalation = { { 1, 80, 12, 0, 2, 0 }, { 0, 75, 0, 1, 1, 6 }, { 1, 120, 12, 0, 0, 0 } };

	static SotaData Adult(double[,] regimen, int method)
	{
		var data = new SotaData { Regimen = regimen };
		data.Patient.QTc = 400;
		data.Settings.Method = method;
		data.Settings.Nsim = 200;
		return data;
	}

	static SotaData Child(double[,] regimen, int method)
	{
		var data = new SotaData { Regimen = regimen };
		data.Patient.Age = 12;
		data.Patient.Weight = 40;
		data.Patient.Height = 150;
		data.Settings.Method = method;
		data.Settings.Nsim = 200;
		return data;
	}

	static double Col(SotaData data, int i, int col) => data.Data[i, col];

	[Fact]
	public void PopulationInitiation()
	{
		var data = new SotaServer().Simulate(Adult(Initiation, 0));
		var d = data.Diagnostics;
		Assert.Null(d.Error);
		// Doses needed for the terminal phase to reach 99% of steady state, as TPolyParms.Nss with
		// frac 0.99; with a Th2 of 10 h, ln 100 / (0.0693 × 12) = 5.54, rounded up to 6.
		var nss = Math.Ceiling(Math.Log(100) / (Math.Log(2) / d.Th2 * 12));
		Assert.Equal(1 + nss, d.Ndos);
		// the PO doses start Tdel after the IV load, then every Tint
		Assert.Equal(new double[] { 0, 4, 16 }, new[] { data.Doses[0, 0], data.Doses[1, 0], data.Doses[2, 0] });
		// The last PO dose is at 4 + (nss − 1) × 12, and the simulation runs one Tint past it.
		Assert.Equal(4 + nss * 12, d.Tsim);
		Assert.Equal(d.Nrow, data.Data.GetLength(0));
		Assert.Equal(d.Tsim, Col(data, (int)d.Nrow - 1, DataColumns.TIME), 9);
		Assert.Equal(0, Col(data, 0, DataColumns.CPOP));
		for (int i = 1; i < d.Nrow; i++)
		{
			Assert.True(Col(data, i, DataColumns.CPOP) > 0);
			// The population effect is a straight line in concentration at every row.
			Assert.Equal(387 + 0.0364 * Col(data, i, DataColumns.CPOP), Col(data, i, DataColumns.EPOP), 9);
		}
		Assert.Equal(400, Col(data, 0, DataColumns.EIND), 9);
	}

	[Fact]
	public void MonteCarloInitiation()
	{
		var pop = new SotaServer().Simulate(Adult(Initiation, 0));
		var mcs = new SotaServer().Simulate(Adult(Initiation, 1));
		Assert.Null(mcs.Diagnostics.Error);
		for (int i = 0; i < mcs.Diagnostics.Nrow; i++)
		{
			Assert.InRange(Col(mcs, i, DataColumns.CMED), Col(mcs, i, DataColumns.CLOL), Col(mcs, i, DataColumns.CUPL));
			Assert.InRange(Col(mcs, i, DataColumns.EMED), Col(mcs, i, DataColumns.ELOL), Col(mcs, i, DataColumns.EUPL));
			// The Monte Carlo run keeps the same population curve as method 0.
			Assert.Equal(Col(pop, i, DataColumns.CPOP), Col(mcs, i, DataColumns.CPOP), 9);
		}
		// sampled subjects spread around the population curve
		Assert.True(Col(mcs, 60, DataColumns.CUPL) > Col(mcs, 60, DataColumns.CLOL) * 1.5);
		Assert.Equal(400, Col(mcs, 0, DataColumns.EIND), 9);
		Assert.Equal(mcs.Data, new SotaServer().Simulate(Adult(Initiation, 1)).Data);
	}

	[Fact]
	public void PopulationEscalation()
	{
		var data = new SotaServer().Simulate(Adult(Escalation, 0));
		Assert.Null(data.Diagnostics.Error);
		// the IV starts one Tint after the last of two PO doses: the baseline row
		Assert.Equal(24, data.Doses[2, 0]);
		Assert.Equal(400, Col(data, 240, DataColumns.EIND), 9);
		// the first PO regimen starts at steady state: time 0 is its trough
		Assert.True(Col(data, 0, DataColumns.CPOP) > 100);
		// Row 240 is the IV start at 24 h, so rows are 0.1 h apart and row 120 is the second PO
		// dose, again a trough.
		Assert.Equal(Col(data, 0, DataColumns.CPOP), Col(data, 120, DataColumns.CPOP), 6);
	}

	[Fact]
	public void ChildMaintenance()
	{
		var data = new SotaServer().Simulate(Child(new double[,] { { 0, 30, 8, 1, 0, 0 } }, 1));
		Assert.Null(data.Diagnostics.Error);
		// Mosteller body surface area: sqrt(40 × 150 / 3600) ≈ 1.29.
		Assert.Equal(Math.Sqrt(40 * 150 / 3600.0), data.Patient.Bsa, 9);
		for (int i = 1; i < data.Diagnostics.Nrow; i++)
		{
			Assert.InRange(Col(data, i, DataColumns.CPOP), Col(data, i, DataColumns.CLOL), Col(data, i, DataColumns.CUPL));
			foreach (var col in new[] { DataColumns.EPOP, DataColumns.EIND, DataColumns.EMED, DataColumns.EUPL })
				Assert.Equal(0, Col(data, i, col));
		}
		// a one-year-old of 10 kg
		var infant = Child(new double[,] { { 0, 30, 8, 1, 0, 0 } }, 0);
		(infant.Patient.Age, infant.Patient.Weight, infant.Patient.Height) = (1, 10, 75);
		Assert.Null(new SotaServer().Simulate(infant).Diagnostics.Error);
	}

	[Fact]
	public void InvalidInputIsReported()
	{
		var setting = Adult(Initiation, 0);
		setting.Settings.Prob = 30;
		Assert.StartsWith("Confidence interval", new SotaServer().Simulate(setting).Diagnostics.Error);
		Assert.StartsWith("Individual QTc", new SotaServer().Simulate(new SotaData { Regimen = Initiation }).Diagnostics.Error);
		Assert.StartsWith("Only initiation", new SotaServer().Simulate(Adult(new double[,] { { 0, 75, 0, 1, 1, 4 } }, 0)).Diagnostics.Error);
		Assert.StartsWith("Second initiation regimen", new SotaServer().Simulate(Adult(new double[,] { { 0, 75, 0, 1, 1, 4 }, { 0, 80, 12, 0, 0, 0 } }, 0)).Diagnostics.Error);
		Assert.StartsWith("Only IV maintenance", new SotaServer().Simulate(Child(new double[,] { { 1, 30, 8, 0, 0, 0 } }, 0)).Diagnostics.Error);
	}

	[Fact]
	public void NoDataKeepsDiagnostics()
	{
		var data = Adult(Initiation, 1);
		data.Settings.NoData = true;
		new SotaServer().Simulate(data);
		Assert.Null(data.Data);
		Assert.Null(data.Diagnostics.Error);
		// At 0.1 h per row, 761 rows means Tsim is 76 h, so 4 + nss × 12 = 76 and nss is 6.
		Assert.Equal(761, data.Diagnostics.Nrow);
		Assert.True(data.Diagnostics.Th2 > data.Diagnostics.Th1);
	}

	/// <summary>
	/// Over one interval at steady state the average concentration is F Dose / (CL Tint).
	/// </summary>
	[Fact]
	public void SteadyStateAverage()
	{
		// Trapezoid mean of CPOP over a number of row steps equal to rows, starting at from.
		static double Average(SotaData data, int from, int rows) =>
			Enumerable.Range(from, rows).Sum(i => (Col(data, i, DataColumns.CPOP) + Col(data, i + 1, DataColumns.CPOP)) / 2) / rows;

		// IV infusion after 60 doses
		var child = Child(new double[,] { { 0, 30, 8, 1, 60, 0 } }, 0);
		new SotaServer().Simulate(child);
		var patient = new TChild();
		patient.SetData(child);
		// Sixty doses every 8 h put the last one at 472 h, row 4720; 80 rows span its interval,
		// and the factor 1000 turns mg/L into ng/mL.
		Assert.Equal(1, Average(child, 4720, 80) / (30 / (patient.Pind.CL * 8) * 1000), 3);

		// oral doses of a regimen that starts at steady state
		var adult = new SotaServer().Simulate(Adult(Escalation, 0));
		// F is the logistic of 4.5, about 0.989; rows 0 to 120 cover the first 12 h interval of
		// the steady-state PO regimen.
		var F = Math.Exp(4.5) / (1 + Math.Exp(4.5));
		Assert.Equal(1, Average(adult, 0, 120) / (F * 80 / (9.95 * 12) * 1000), 3);

		// an IV bolus starts at Dose / V1
		var bolus = new SotaServer().Simulate(Child(new double[,] { { 0, 30, 8, 0, 1, 0 } }, 0));
		// Row 1 is 0.1 h after the bolus, so the concentration has already dropped a little below
		// Dose / V1.
		Assert.InRange(Col(bolus, 1, DataColumns.CPOP) / (30 / patient.Pind.V1 * 1000), 0.97, 1.0);
	}
}
