/*
 * Defines the column layout of the regimen input matrix and of the result matrix, the size limits,
 * and the SotaData container that SotaServer.Simulate receives and returns filled in. Patient,
 * Settings and Regimen carry the inputs. Diagnostics, Doses and Data carry the outputs.
 */
namespace SotaLib;

public static class RegimenColumns
{
    /// <summary>
    /// These are column indices into SotaData.Regimen, which holds one row per regimen.
    /// TPatient.GetRegimen reads them and casts ROAD and NDOS to int.
    /// </summary>
    public static readonly int ROAD = 0;
    public static readonly int DOSE = 1;
    public static readonly int TINT = 2;
    public static readonly int TINF = 3;
    public static readonly int NDOS = 4;
    public static readonly int TDEL = 5;
}

public static class DataColumns
{
    /// <summary>
    /// These are column indices into SotaData.Data. NCOL is the column count (12), not a column; it
    /// sizes the result matrix and is reported as Diagnostics.Ncol.
    /// </summary>
    public static readonly int TIME = 0;
    public static readonly int CPOP = 1;
    public static readonly int EPOP = 2;
    public static readonly int EIND = 3;
    public static readonly int CMED = 4;
    public static readonly int CAVE = 5;
    public static readonly int CLOL = 6;
    public static readonly int CUPL = 7;
    public static readonly int EMED = 8;
    public static readonly int EAVE = 9;
    public static readonly int ELOL = 10;
    public static readonly int EUPL = 11;
    public static readonly int NCOL = 12;
}

public static class DataLimits
{
    /// <summary>
    /// TPatient.SetData enforces these limits: MAXNSIM bounds Settings.Nsim, MAXNDOS caps default
    /// dose counts and the model's total doses, and MAXROWS caps output rows.
    /// </summary>
    public static readonly int MAXROWS = 20_000;
    public static readonly int MAXNSIM = 10_000;
    public static readonly int MAXNDOS = 200;
}

public class SotaData {
	public Patient Patient { get; set; }
    public Settings Settings { get; set; }
    public Diagnostics Diagnostics { get; set; }
    public double[,] Regimen { get; set; }
    public double[,] Doses { get; set; }
    public double[,] Data { get; set; }
	
	//--------------------
	public SotaData() {
		Patient = new Patient();
		Settings = new Settings();
		Diagnostics = new Diagnostics();
	}	
}

public class Patient {
	public int Sex { get; set; }
	public double Age { get; set; }
	public double Weight { get; set; }
	public double Height { get; set; }
	public double CLcr { get; set; }
	public double CLcrN { get; set; }
	public double QTc { get; set; }
	/// <summary>
	/// Bsa is an output: SetData overwrites it with the value computed by TPatient.Calculate.
	/// </summary>
	public double Bsa { get; set; }
	
	public Patient() {
		Sex = 0;			// 0 male, 1 female
		Age = 55;			// yr
		Weight = 70;		// kg
		Height = 175;		// cm
		CLcr = 120;			// mL/min, not normalized
		CLcrN = 100;		// mL/min/1.73m2, normalized
		// The adult model rejects a QTc outside 320–450, so adult requests must set it.
		QTc = 0;			// msec, extrapolated as percent baseline
	}
}

public class Settings {
	public int Method { get; set; }
	public int Model { get; set; }
	public double Prob { get; set; }
	public bool Plog { get; set; }
	public int Nsim { get; set; }
	public double Tres { get; set; }
	public bool NoData { get; set; }
	
	public Settings() {
		// Method 1 runs Monte Carlo in Simulate and 0 runs the population course; Model 0 picks by
		// age, 1 is adult, 2 is child.
		Method = 1;
		Model = 0;
		// Prob is the central interval width in percent (50–99), Nsim runs from 10 to MAXNSIM, and
		// Tres is the time step in hours (0.1–1).
		Prob = 90;
		Plog = true;
		Nsim = 1_000;
		Tres = 0.1;
		NoData = false;
	}
}

public class Diagnostics {
	/// <summary>
	/// Error is null after a successful run and holds the exception message after a failed one.
	/// </summary>
	public String Error { get; set; }
	public double Th1 { get; set; }
	public double Th2 { get; set; }
	public double Tss { get; set; }
	public int Ndos { get; set; }
	public int Ncol { get; set; }
	public long Nrow { get; set; }
	public double Tsim { get; set; }
	public double CPU { get; set; }
	public String Version { get; set; }
	public String Environment { get; set; }
	
	public Diagnostics() {}
}
