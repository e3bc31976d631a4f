namespace PolyLib;

/// <summary>
/// Application model: lays out the doses of its regimens one after the other and simulates the
/// two-compartment concentration (ng/mL) and effect at every Tres step up to Tsim.
/// </summary>
public abstract class TAppModel
{
	// data columns, as DataColumns
	public static int NCOL;
	public const int CPOP = 1;
	public const int EPOP = 2;

	public Func<double, double> CalcEffect;
	public double Tres;
	public double[,] Doses;	// time, road, dose, tinf
	public int Ndos;
	public double Tsim;
	public double[,] Data;

	private readonly TPolyParms poly;	// read at every Simulate
	private readonly TRegimen[] regimens;
	private readonly double[] starts;
	private readonly int iidx;

	/// <summary>
	/// Regimen k starts Tdel after the last dose of the one before, or one Tint when Tdel is 0;
	/// iidx is the regimen whose start is the baseline row Nidx.
	/// </summary>
	protected TAppModel(TPolyParms poly, int iidx, params TRegimen[] regimens)
	{
		this.poly = poly;
		this.iidx = iidx;
		this.regimens = regimens;
		starts = new double[regimens.Length];
		Ndos = regimens.Sum(r => r.Ndos);
		Doses = new double[Ndos, 4];
		double t = 0;
		int n = 0;
		for (int k = 0; k < regimens.Length; k++)
		{
			var r = regimens[k];
			starts[k] = t;
			for (int j = 0; j < r.Ndos; j++, n++)
			{
				Doses[n, 0] = t + j * r.Tint;
				Doses[n, 1] = r.Road;
				Doses[n, 2] = r.Dose;
				Doses[n, 3] = r.Tinf;
			}
			var last = t + (r.Ndos - 1) * r.Tint;
			Tsim = last + r.Tint;
			t = last + (r.Tdel > 0 ? r.Tdel : r.Tint);
		}
	}

	public long Nrow => (long)Math.Round(Tsim / Tres) + 1;

	public int Nidx => (int)Math.Round(starts[iidx] / Tres);

	public void Simulate()
	{
		Data = new double[Nrow, NCOL];
		for (long i = 0; i < Nrow; i++)
		{
			double t = i * Tres, c = 0;
			for (int n = 0; n < Ndos; n++)
				c += Conc((int)Doses[n, 1], Doses[n, 2], Doses[n, 3], t - Doses[n, 0], 0);
			// doses at every interval before the start of a steady-state regimen
			for (int k = 0; k < regimens.Length; k++)
				if (regimens[k].SS)
					c += Conc(regimens[k].Road, regimens[k].Dose, regimens[k].Tinf, t - starts[k], regimens[k].Tint);
			Data[i, 0] = t;
			Data[i, CPOP] = c;
			Data[i, EPOP] = CalcEffect(c);
		}
	}

	/// <summary>
	/// Concentration in ng/mL at s after one dose, or with tint > 0 the sum over the doses at every
	/// interval before it.
	/// </summary>
	private double Conc(int road, double dose, double tinf, double s, double tint)
	{
		var p = poly;
		bool past = tint > 0;
		if (!past && s <= 0)
			return 0;
		if (road == 0 && tinf <= 0)
			return 1000 * dose * (Exp(p.A1, p.L1, s, tint) + Exp(p.A2, p.L2, s, tint));
		if (road == 0)
		{
			var rate = 1000 * dose / tinf;
			if (!past && s < tinf)
				return rate * (p.A1 / p.L1 * (1 - Math.Exp(-p.L1 * s)) + p.A2 / p.L2 * (1 - Math.Exp(-p.L2 * s)));
			return rate * (Exp(p.A1 / p.L1 * (1 - Math.Exp(-p.L1 * tinf)), p.L1, s - tinf, tint)
				+ Exp(p.A2 / p.L2 * (1 - Math.Exp(-p.L2 * tinf)), p.L2, s - tinf, tint));
		}
		var u = s - p.t0;
		if (!past && u <= 0)
			return 0;
		return 1000 * p.F * dose * p.ka / p.V1 * (
			Exp((p.k21 - p.L1) / ((p.ka - p.L1) * (p.L2 - p.L1)), p.L1, u, tint) +
			Exp((p.k21 - p.L2) / ((p.ka - p.L2) * (p.L1 - p.L2)), p.L2, u, tint) +
			Exp((p.k21 - p.ka) / ((p.L1 - p.ka) * (p.L2 - p.ka)), p.ka, u, tint));
	}

	// c e^-l x, or with tint > 0 its sum over x + j tint, j = 1, 2, ...
	private static double Exp(double c, double l, double x, double tint) =>
		tint > 0 ? c * Math.Exp(-l * (x + tint)) / (1 - Math.Exp(-l * tint)) : c * Math.Exp(-l * x);
}

/// <summary>
/// Child IV maintenance: the caller passes the same regimen twice, and it is given once.
/// </summary>
public class TMonoModelC2 : TAppModel
{
	public TMonoModelC2(TPolyParms poly, TRegimen rinit, TRegimen rmain) : base(poly, 0, rmain) { }
}

/// <summary>
/// Adult initiation: IV load, then PO.
/// </summary>
public class TInitModelC2 : TAppModel
{
	public TInitModelC2(TPolyParms poly, TRegimen rinit, TRegimen rmain) : base(poly, 0, rinit, rmain) { }
}

/// <summary>
/// Adult escalation: PO (at steady state when r1.SS), IV, PO; the baseline row is the IV start.
/// </summary>
public class TEscaModelC2 : TAppModel
{
	public TEscaModelC2(TPolyParms poly, TRegimen r1, TRegimen r2, TRegimen r3) : base(poly, 1, r1, r2, r3) { }
}
