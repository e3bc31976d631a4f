/*
 * Pediatric patient model. Calculate scales population PK values by body surface area, an age
 * factor and a renal factor, then derives rate and polynomial parameters. Five parameters have
 * variability for Monte Carlo sampling, with no correlations, and the effect stays at the base
 * value 0.
 */
using PolyLib;

namespace SotaLib;

public class TChild : TPatient
{
	// constructor
    public TChild()
	{
		// 5 fixed model parmeters for IIV
		Npar = 5;
		
		// population PK estimates
		Ppop.CL  = 5.05;
		// Q2 has zero variability and is absent from Parameters, so it is never sampled.
		Ppop.Q2  = 1.32;
		Ppop.V1  = 33.6;
		Ppop.V2  = 12.9;
		Ppop.ka  = 1.13;
		Ppop.t0  = 0.257;
		Ppop.F   = 1.00;
		
		// IIV conversion
		Piiv.CL  = Ppop.CL * 30.60 / 100;
		Piiv.Q2  = 0;
		Piiv.V1  = Ppop.V1 * 27.70 / 100;
		Piiv.V2  = Ppop.V2 * 94.90 / 100;
		Piiv.ka  = Ppop.ka * 44.30 / 100;
		Piiv.t0  = Ppop.t0 * 57.90 / 100;
		Piiv.F   = 0;
	}
	
	/// <summary>
	/// The order V1, V2, CL, ka, t0 is shared by retrieval and setting, so sampled vectors line up.
	/// Setting with Sdev or Dist returns null.
	/// </summary>
	public override double[] Parameters(EType ptype = EType.Mean, double[]? p = null, bool calc = false)
	{
		// retrieval
		if (p == null) 
		{
			switch(ptype)
			{
				case EType.Mean:
					return new double[] { Ppop.V1, Ppop.V2, Ppop.CL, Ppop.ka, Ppop.t0 };
				case EType.Sdev:
					return new double[] { Piiv.V1, Piiv.V2, Piiv.CL, Piiv.ka, Piiv.t0 };
				case EType.Dist:
					return new double[] { 1, 1, 1, 1, 1 };
			}
		}
		
		// setting: for now only mean values are set (to random values)
		switch(ptype)
		{
			case EType.Mean:
				Ppop.V1 = p[0];
				Ppop.V2 = p[1];		
				Ppop.CL = p[2];
				Ppop.ka = p[3];
				Ppop.t0 = p[4];
				if (calc) Calculate();
				return p;
		}
		
		// should never arrive here
		return null;	
	}
	
	public override double[,] Correlations => null;

	/// <summary>
	/// The child check uses normalized CLcrN, while the adult check uses CLcr; Sex and QTc are not
	/// checked.
	/// </summary>
	public override void Validate()
	{
		// ages
		if (Age < 0 || Age > 18)
			throw new Exception("Age must be between 0 and 18 years for pediatric simulation");
	
		// CLcr
		if (CLcrN < 10 || CLcrN > 150)
			throw new Exception("Creatinine clearance must be between 10 and 150 mL/min/1.73m²");
			
		// weight / height
		if (Weight < 1 || Weight > 195)
			throw new Exception("Weight must be between 1 and 195 kg");
		
		if (Height < 39 || Height > 204)
			throw new Exception("Height must be between 39 and 204 cm");
	}
	
	public override void Calculate()
	{
		base.Calculate();
		
		// Age 1 gives 1/1.0377 ≈ 0.964, and age 10 gives ≈ 0.996.
		var facWF = Age / (Age + 0.0377);
		
		// At CLcrN 100 the factor is 0.06 × 83.5 / 5.05 ≈ 0.992.
		var facRF = 0.06 * (18.5 + 0.65 * CLcrN) / 5.05;
		
		// Bsa comes from base.Calculate, which must run first.
		Pind.CL  = Ppop.CL * Bsa * facWF * facRF;
		Pind.Q2  = Ppop.Q2  * Bsa;
		Pind.V1  = Ppop.V1  * Bsa;
		Pind.V2  = Ppop.V2  * Bsa;
		Pind.ka  = Ppop.ka;
		Pind.t0  = Ppop.t0;
		Pind.F   = Ppop.F;
		
		// Only this patient's copy is zeroed; data.Patient.QTc is unchanged, and Simulate's
		// individual curve then uses a baseline of 0.
		QTc = 0;	// disable effect
		
		// Prate is computed first because Ppoly is computed from it.
		Prate.Calculate(Pind);
		Ppoly.Calculate(Pind, Prate);
	}	
}
