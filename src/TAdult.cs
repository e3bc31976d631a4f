using PolyLib;

namespace SotaLib;

/// <summary>
/// Adult model with seven sampled parameters; the order in Parameters() must match the index pairs
/// used in Correlations.
/// </summary>
public class TAdult : TPatient
{
	// parameter correlations from covariate model
	private readonly double CL_V1;
    private readonly double CL_ES;
    private readonly double ES_V1;
    
	// constructor
    public TAdult()
	{
		// 7 fixed model parmeters for IIV
		Npar = 7;
		
		// covariate-adjusted population PK estimates
		Ppop.CL = 9.95;
		Ppop.Q2  = 12.4;
		Ppop.V1  = 53.2;
		Ppop.V2  = 54.4;
		Ppop.ka  = 0.694;
		Ppop.t0  = 0.264;
		// F is on the logit scale; Calculate maps 4.50 to about 0.989.
		Ppop.F   = 4.50;
		
		// covariate-adjusted population PD estimates
		Ppop.E0  = 387;
		Ppop.ES  = 0.0364;
	
		// conversion back to point estimate of random effects
		Piiv.CL  = Ppop.CL * 19.81 / 100;
		Piiv.Q2  = 0;
		Piiv.V1  = Ppop.V1 * 40.71 / 100;
		Piiv.V2  = 0;
		Piiv.ka  = Ppop.ka * 42.50 / 100;
		Piiv.t0  = Ppop.t0 * 46.09 / 100;
		Piiv.F   = 3.16;
		
		Piiv.E0  = 15.82;
		Piiv.ES  = Ppop.ES * 29.36 / 100;	
		
		// correlations (not CV!)
		CL_V1  = 0.8021;
		CL_ES  = 0.9865;
		ES_V1  = 0.6937;
	}
	
	public override double[] Parameters(EType ptype = EType.Mean, double[]? p = null, bool calc = false)
	{
		// retrieval
		if (p == null) 
		{
			switch(ptype)
			{
				case EType.Mean:
					return new double[] { Ppop.V1, Ppop.F, Ppop.ka, Ppop.t0, Ppop.E0, Ppop.ES, Ppop.CL };
				case EType.Sdev:
					return new double[] { Piiv.V1, Piiv.F, Piiv.ka, Piiv.t0, Piiv.E0, Piiv.ES, Piiv.CL };
				case EType.Dist:
					// 1 and 0 per parameter select the distribution type used by TMatrix, in Mean
					// order; F and E0 differ from the rest.
					return new double[] { 1, 0, 1, 1, 0, 1, 1 };
			}
		}
		
		// setting: for now only mean values are set (to random values)
		switch(ptype)
		{
			case EType.Mean:
				Ppop.V1 = p[0];
				Ppop.F = p[1];
				Ppop.ka = p[2];
				Ppop.t0 = p[3];
				Ppop.E0 = p[4];
				Ppop.ES = p[5];
				Ppop.CL = p[6];
				if (calc) Calculate();
				return p;
		}
		
		// should never arrive here
		return null;	
	}
	
	public override double[,] Correlations
	{
		get
		{
			var corr = new double[Npar, Npar];
			// Indices follow Parameters() order: 0 V1, 5 ES, 6 CL; only the lower triangle is
			// filled.
			corr[6, 0] = CL_V1;	// V1 with CL
			corr[6, 5] = CL_ES;	// ESmax with CL
			corr[5, 0] = ES_V1;	// ESmax with V1
			return corr;
		}
	}
	
	public override double CalcEffect(double conc) => Pind.E0 + Pind.ES * conc;
	
	public override void Validate()
	{
		// ages
		if (Age < 18 || Age > 120)
			throw new Exception("Age must be between 18 and 120 years for adult simulation");
			
		// sex
		if (Sex < 0 || Sex > 1)
			throw new Exception("Sex must be 0 (male) or 1 (female)");
			
		// CLcr
		if (CLcr < 10 || CLcr > 150)
			throw new Exception("Creatinine clearance must be between 10 and 150 mL/min");
			
		// weight
		if (Weight < 40 || Weight > 195)
			throw new Exception("Weight must be between 50 and 195 kg");
			
		// QTc
		if (QTc < 320 || QTc > 450)
			throw new Exception("Individual QTc baseline must be between 320 and 450 msec");
	}	

	public override void Calculate()
	{
		base.Calculate();
		
		var facWT = Weight / 70;
		var facWF = Math.Pow(facWT, 0.75);
		// Example: CLcr 60 gives 0.06 * (11.92 + 69.84) = 4.91.
		var facRF = 0.06 * (11.92 + 1.164 * CLcr);	// renal function (non-norm CLcr)
		
		// At CLcr 90 or above clearance scales with weight; below, it comes from renal function
		// only and ignores weight and sampled CL.
		Pind.CL  = CLcr >= 90 ? Ppop.CL * facWF : facRF;
		Pind.Q2  = Ppop.Q2  * facWF;
		Pind.V1  = Ppop.V1  * facWT;
		Pind.V2  = Ppop.V2  * facWT;
		Pind.ka  = Ppop.ka;
		Pind.t0  = Ppop.t0;
		// Inverse logit keeps bioavailability inside (0, 1).
		Pind.F   = Math.Exp(Ppop.F) / (1 + Math.Exp(Ppop.F));
		Pind.E0  = Ppop.E0 * (Sex == 0 ? 1 : 1.06);		// (1) male, (1.06) female
		Pind.ES  = Ppop.ES;
		
		Prate.Calculate(Pind);
		Ppoly.Calculate(Pind, Prate);
	}	
}
