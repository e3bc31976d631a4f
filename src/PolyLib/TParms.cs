namespace PolyLib;

/// <summary>
/// Two-compartment model parameters: CL and Q2 in L/h, V1 and V2 in L, ka 1/h, lag t0 h, F the
/// bioavailability, and the effect baseline E0 (msec) and slope ES (msec per ng/mL).
/// </summary>
public class TModelParms
{
	public double CL;
	public double Q2;
	public double V1;
	public double V2;
	public double ka;
	public double t0;
	public double F;
	public double E0;
	public double ES;
}

/// <summary>
/// Micro rate constants of the two-compartment model, in 1/h.
/// </summary>
public class TRateParms
{
	public double k10;
	public double k12;
	public double k21;
	public double ka;

	public void Calculate(TModelParms p)
	{
		k10 = p.CL / p.V1;
		k12 = p.Q2 / p.V1;
		k21 = p.Q2 / p.V2;
		ka = p.ka;
	}
}

/// <summary>
/// Poly-exponential form: L1 the distribution and L2 the terminal exponent, A1 and A2 the unit IV
/// coefficients in 1/L, and what the oral curve needs.
/// </summary>
public class TPolyParms
{
	public double L1;
	public double L2;
	public double A1;
	public double A2;
	public double ka;
	public double t0;
	public double F;
	public double V1;
	public double k21;

	public void Calculate(TModelParms p, TRateParms r)
	{
		var s = r.k10 + r.k12 + r.k21;
		var d = Math.Sqrt(s * s - 4 * r.k10 * r.k21);
		L1 = (s + d) / 2;
		L2 = (s - d) / 2;
		A1 = (L1 - r.k21) / (p.V1 * (L1 - L2));
		A2 = (r.k21 - L2) / (p.V1 * (L1 - L2));
		ka = r.ka;
		t0 = p.t0;
		F = p.F;
		V1 = p.V1;
		k21 = r.k21;
	}

	/// <summary>
	/// Doses after which the terminal phase reaches frac of steady state; infinite when tint is 0.
	/// </summary>
	public double Nss(double tint, double frac) => Math.Ceiling(-Math.Log(1 - frac) / (L2 * tint));

	public double Tss(double tint, double frac) => Nss(tint, frac) * tint;
}

/// <summary>
/// One dosing regimen: Road 0 IV, 1 EV; Dose mg, Tint, Tinf and Tdel h; SS starts it at steady state.
/// </summary>
public class TRegimen
{
	public int Road;
	public double Dose;
	public double Tint;
	public double Tinf;
	public int Ndos;
	public double Tdel;
	public bool SS;
}
