/*
 * Base class for the adult and child models. SetData copies covariates, checks settings, runs the
 * subclass Validate and Calculate, then builds the dosing model from one to three regimen rows and
 * writes derived values back into the request. Subclasses supply the parameter vectors and
 * correlations used for sampling, and the effect function passed to the model.
 */
using PolyLib;

namespace SotaLib;

/// <summary>
/// EType selects the means, standard deviations or distribution flags from Parameters; only Mean
/// can be set.
/// </summary>
public enum EType { Mean, Sdev, Dist };

public abstract class TPatient
{
	/// <summary>
	/// Model stays null until SetData gets past the regimen checks.
	/// </summary>
	public TAppModel Model;
	
	public int Sex;
    public double Age;
    public double Weight;
	public double Height;
	public double Bsa;		// Body surface area
	public double CLcrN;	// mL/min/1.73m2
	public double CLcr; 	// mL/min
	public double QTc;		// msec

	/// <summary>
	/// Npar sizes the adult correlation matrix and equals the length of the subclass Parameters
	/// vectors.
	/// </summary>
	public int Npar;
    public TModelParms Piiv;	// covariate-transformed non-normalized IIV
    public TModelParms Ppop;	// covariate-transformed non-normalized mean population parameters
    public TModelParms Pind;	// covariate transformed non-normaliezd mean individual parameters
    public TRateParms  Prate;	// rate parameter
    public TPolyParms  Ppoly;	// polynomial parameters
	
	public TPatient()
	{
		Piiv = new TModelParms();
		Ppop = new TModelParms();
		Pind = new TModelParms();
		Prate = new TRateParms();
		Ppoly = new TPolyParms();
		// This is a static assignment, so every construction sets the same value for all models.
		TAppModel.NCOL = DataColumns.NCOL;
	}
	
	// patient set methods
    public void SetData(SotaData data) 
    {
    	// copy data
    	Sex = data.Patient.Sex;
		Age = data.Patient.Age;
		Weight = data.Patient.Weight;
		Height = data.Patient.Height;
		CLcr = data.Patient.CLcr;
		CLcrN = data.Patient.CLcrN;
		QTc = data.Patient.QTc;
		
		// check messages -> should be in client... but just in case
		if (data.Settings.Method < 0 || data.Settings.Method > 1)
			throw new Exception("Method must have a value of 0 (deterministic) or 1 (stochastic)");
		
		// These checks also rerun for every Monte Carlo patient, because CreatePatient calls
		// SetData each time.
		if (data.Settings.Model < 0 || data.Settings.Model > 2)
			throw new Exception("Model must have a value of 0 (auto), 1 (adult) or 2 (child)");
			
		if (data.Settings.Prob < 50 || data.Settings.Prob > 99)
			throw new Exception("Confidence interval must be between 50% and 99%");
		
		if (data.Settings.Tres < 0.1 || data.Settings.Tres > 1)
			throw new Exception("Simulation resolution must be between 0.1 and 1.0 h");

		if (data.Settings.Nsim < 10 || data.Settings.Nsim > DataLimits.MAXNSIM)
			throw new Exception("Number of Monte Carlo simulations must be between 10 and 10000");
			
		// validate: specific to adult or pediatric
		Validate();
		
		// calculate: specific to adult or pediatric
		Calculate();
		
		// update from covariates
		data.Patient.Bsa = Bsa;
		// Each is ln 2 divided by a rate; e.g. L1 = 0.1 gives 6.93.
		data.Diagnostics.Th1 = Math.Log(2) / Ppoly.L1;
		data.Diagnostics.Th2 = Math.Log(2) / Ppoly.L2;
			
		// configure model
		int num_regimens = data.Regimen.GetLength(0);
		if (num_regimens == 0)
			throw new Exception("No dosage regimens specified. Allowed patterns are IV, IV-PO, PO-IV-PO.");
		
		// check
		if (this is TChild && num_regimens != 1)
			throw new Exception("Only a single IV dosing pattern allowed for children.");
			
		// Together with the child check, one regimen is possible only for children and two or
		// three only for adults.
		if (this is TAdult && num_regimens != 2 && num_regimens != 3)
			throw new Exception("Only initiation (IV-PO) and escalation (PO-IV-PO) dosing patterns allowed for adults.");

		// three possible patterns
		if (num_regimens == 1)		// IV maintenance infusion
		{
			// create object for IV maintenance
			TRegimen rmain = GetRegimen(data, 0, false);
			
			// check or set default
			if (rmain.Ndos == 0) {
				// Ndos 0 means the count is derived: the doses to reach 99% of steady state,
				// capped at MAXNDOS, e.g. 350 becomes 200.
				rmain.Ndos = (int)Math.Min(DataLimits.MAXNDOS, Ppoly.Nss(rmain.Tint, 0.99));
				rmain.SS = false; 
			}
			
			// fix
			if (rmain.Road != 0)
				throw new Exception("Only IV maintenance dosing allowed for children");
			// These checks run after the default so that Ndos is already filled.
			if (rmain.Dose == 0)
				throw new Exception("IV regimen is missing a dose");
			if (rmain.Tint == 0)
				throw new Exception("IV regimen is missing an interval");
			
			// retrieve polynomal concentration steady-state duration
			data.Diagnostics.Tss = Ppoly.Tss(rmain.Tint, 0.99);
			
			// create application model
			Model = new TMonoModelC2(Ppoly, rmain, rmain); 
		} 
		else if (num_regimens == 2)	// initiation IV+PO: 2 regimens
		{
			// create regimen objects
			TRegimen rinit = GetRegimen(data, 0, false);
			// Row 0 is a single delayed IV dose; row 1 is repeated oral maintenance.
			TRegimen rmain = GetRegimen(data, 1, false);
	
			// check or set default
			if (rinit.Ndos == 0) { rinit.Ndos = 1; }
			if (rmain.Ndos == 0) {
				rmain.Ndos = (int)Math.Min(DataLimits.MAXNDOS, Ppoly.Nss(rmain.Tint, 0.99));
				rmain.SS = false; 
			}
					
			// fix
			if (rinit.Road != 0)
				throw new Exception("First initiation regimen must be IV");
			if (rmain.Road != 1)
				throw new Exception("Second initiation regimen must be EV");
			if (rinit.Dose == 0)
				throw new Exception("IV regimen is missing a dose");
			if (rmain.Dose == 0)
				throw new Exception("PO regimen is missing a dose");
			if (rinit.Tdel == 0)
				throw new Exception("IV regimen is missing delay");
			if (rinit.Ndos > 1)
				throw new Exception("IV regimen must be one dose");
			if (rmain.Tint == 0)
				throw new Exception("PO regimen is missing an interval");
			
			// retrieve polynomal concentration steady-state duration
			data.Diagnostics.Tss = Ppoly.Tss(rmain.Tint, 0.99);
			
			// create application model
			Model = new TInitModelC2(Ppoly, rinit, rmain); 
		} 
		else if (num_regimens == 3)	// de-escalation PO+IV+PO: 3 regimens
		{
			// create regimen objects
			TRegimen rdeesc = GetRegimen(data, 0, true);
			// Row 0 is read with ss true, but a derived dose count resets it to false.
			TRegimen rmain = GetRegimen(data, 1, false);	
			TRegimen rreva = GetRegimen(data, 2, false);	
	
			// check or set default
			if (rmain.Ndos == 0) { rmain.Ndos = 1; }
			if (rdeesc.Ndos == 0) { 
				rdeesc.Ndos = (int)Math.Min(DataLimits.MAXNDOS, Ppoly.Nss(rdeesc.Tint, 0.99));
				rdeesc.SS = false; 
			}
			if (rreva.Ndos == 0) { 
				rreva.Ndos = (int)Math.Min(DataLimits.MAXNDOS, Ppoly.Nss(rreva.Tint, 0.99));
				rreva.SS = false; 
			}
				
			// fix
			if (rdeesc.Road != 1)
				throw new Exception("First regimen must be EV");
			if (rmain.Road != 0)
				throw new Exception("Second regimen must be IV");
			if (rreva.Road != 1)
				throw new Exception("Last regimen must be EV");
			if (rmain.Tdel == 0)
				throw new Exception("IV regimen is missing delay");
			if (rmain.Ndos > 1)
				throw new Exception("IV regimen must be one dose");
			if (rdeesc.Tint == 0)
				throw new Exception("First PO regimen is missing an interval");
			if (rreva.Tint == 0)
				throw new Exception("Last PO regimen is missing an interval");
			
			// retrieve polynomal concentration steady-state duration
			data.Diagnostics.Tss = Ppoly.Tss(rreva.Tint, 0.99);
			
			// create application model
			Model = new TEscaModelC2(Ppoly, rdeesc, rmain, rreva); 
		}
		else
			throw new Exception("The number of regimens must be 2 (initiation: IV+EV) or 3 (escalation: EV+IV+EV)");
		
		// set additional model parameters
		Model.CalcEffect = CalcEffect;
		// Both are assigned before Doses, Ndos, Tsim and Nrow are read.
		Model.Tres = data.Settings.Tres;
		
		// fill data
		data.Doses = Model.Doses;
		data.Diagnostics.Ndos = Model.Ndos;
		data.Diagnostics.Tsim = Model.Tsim;
		data.Diagnostics.Nrow = Model.Nrow;

		// check limits for number of doses and rows
		if (data.Diagnostics.Ndos > DataLimits.MAXNDOS)
			throw new Exception($"The number of doses ({data.Diagnostics.Ndos}) exceeds the maximum allowed number {DataLimits.MAXNDOS}");
		// These limits are checked after the model is built, so an oversized run fails here and
		// Simulate reports the message.
		if (data.Diagnostics.Nrow > DataLimits.MAXROWS)
			throw new Exception($"The number of output rows ({data.Diagnostics.Nrow}) exceeds the maximum allowed number {DataLimits.MAXROWS}");
	}
	
	// protected and private methods
	private static TRegimen GetRegimen(SotaData data, int row, bool ss) => new()
	{ 
		Road = (int)data.Regimen[row, RegimenColumns.ROAD],
		Dose = data.Regimen[row, RegimenColumns.DOSE],
		Tint = data.Regimen[row, RegimenColumns.TINT],
		Tinf = data.Regimen[row, RegimenColumns.TINF],
		Ndos = (int)data.Regimen[row, RegimenColumns.NDOS],
		Tdel = data.Regimen[row, RegimenColumns.TDEL],
		SS = ss
	};
	
	// patient methods
	public abstract void Validate();
	/// <summary>
	/// With p null, returns a new vector of the chosen kind. With p given, stores it as means, and
	/// calc true reruns Calculate.
	/// </summary>
	public abstract double[] Parameters(EType ptype = EType.Mean, double[]? p = null, bool calc = false);
	public abstract double[,] Correlations { get; }

	/// <summary>
	/// The base effect is 0; only models that override this produce effect values.
	/// </summary>
	public virtual double CalcEffect(double conc) => 0;

	/// <summary>
	/// Bsa = √(weight × height / 3600); e.g. 70 kg and 175 cm give √3.403 ≈ 1.845 m². Overrides
	/// call this first.
	/// </summary>
	public virtual void Calculate() => Bsa = Math.Sqrt(Weight * Height / 3600);
}
