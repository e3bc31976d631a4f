/*
 * Runs one simulation request. It builds a patient model from the SotaData inputs, then simulates
 * either a single typical course or a Monte Carlo sample of patients drawn from a correlated
 * parameter distribution, and writes per-time-point results into data.Data. Exceptions from
 * validation or simulation are caught and returned in Diagnostics.Error. The generator is created
 * once per server and shared by every Monte Carlo run on it.
 */
using System.Reflection;
using MathNet.Numerics.Random;
using MathNet.Numerics.Statistics;
using MathLib;
using PolyLib;
using Parallel = System.Threading.Tasks.Parallel;

namespace SotaLib;

public class SotaServer
{
	// random number generator
	private readonly MersenneTwister rndgen;

	// constructor
	public SotaServer()
	{
		// Seed 0 with the thread-safe flag, so a new server repeats the same draw sequence for the
		// same requests.
		rndgen = new MersenneTwister(0, true);
	}

	public SotaData Simulate(SotaData data)
	{
		// On failure, anything already written to data stays, but CPU, Version and Environment are
		// not set.
		try
        {
			// start timer
			var stopWatch = System.Diagnostics.Stopwatch.StartNew();
			
			// create patient and set data
			var patient = CreatePatient(data);
			
			// simulate monte carlo or population values
			if (data.Settings.Method == 1)
				SimulateMCS(data, patient);
			else
				SimulatePOP(data, patient);
				
			// calculate stats
			data.Diagnostics.CPU = stopWatch.Elapsed.TotalMilliseconds;
			// Reports the layout width so clients can read the flattened matrix.
			data.Diagnostics.Ncol = DataColumns.NCOL;
			
			var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
			// The version is an empty string when the assembly has no informational version
			// attribute.
			String version = (attributes.Length == 0) ? "" : ((AssemblyInformationalVersionAttribute)attributes[0]).InformationalVersion;
			data.Diagnostics.Version = version;
			data.Diagnostics.Environment = System.Environment.Version.ToString();
			data.Diagnostics.Error = null;
        }
        catch (Exception e)
        {
             data.Diagnostics.Error = e.Message;
        }
        
        // This applies after both success and failure.
        if (data.Settings.NoData)
			data.Data = null;
        
        return data;
	}
	
	// private methods	
	private static TPatient CreatePatient(SotaData data)
	{
		TPatient patient;
		switch(data.Settings.Model)
		{
			// guess model on age
			case 0:
				// Age 18 and over selects the adult model.
				patient = data.Patient.Age >= 18 ? new TAdult() : new TChild();
				break;
			case 1:
				patient = new TAdult();
				break;
			case 2:
				patient = new TChild();
				break;
			// should not happen
			default:
				patient = data.Patient.Age >= 18 ? new TAdult() : new TChild();
				break;
		}
		
		// SetData validates and builds the dosing model; any exception reaches Simulate's catch.
		patient.SetData(data);
	
		return patient;
	}

	private static void SimulatePOP(SotaData data, TPatient patient)
	{
		var model = patient.Model;
		model.Simulate();
		
		// assume identical trends
		double E0pop = model.Data[model.Nidx, DataColumns.EPOP];
		// Shifts the population effect by the patient's baseline minus the population effect at
		// row Nidx; e.g. QTc 420 with E0pop 387 adds 33 to every row.
		for(var i = 0; i < data.Diagnostics.Nrow; i++) 
			model.Data[i, DataColumns.EIND] = model.Data[i, DataColumns.EPOP] + (patient.QTc - E0pop);
		
		data.Data = model.Data;
	}
	
	/// <summary>
	/// With Prob 90, frac is (100−90)/100/2 = 0.05, so the bounds are the 5% and 95% quantiles.
	/// </summary>
	private void SimulateMCS(SotaData data, TPatient patient)
	{
		// pval for CI
		double frac = (100 - data.Settings.Prob) / 100 / 2;
		
		// multivariate distribution
		var dist = new TMatrix
		{
			Mean = patient.Parameters(),
			Sdev = patient.Parameters(EType.Sdev),
			Dist = patient.Parameters(EType.Dist),
			Corr = patient.Correlations,
			RndGen = rndgen
		};
		
		// calc PD matrix
		dist.Calculate(true);
		
		// create array of random patients
		var rnd_patient = new TPatient[data.Settings.Nsim];		// NB: rnd_patient[0] = typical covariate-adjusted subject
		// Nrow was set by SetData inside CreatePatient above.
		data.Data = new double[data.Diagnostics.Nrow, DataColumns.NCOL];
		for(int j = 0; j < data.Settings.Nsim; j++) {
			// Each sample gets its own patient and model through SetData; samples after index 0
			// get drawn means, and calc true recomputes their individual parameters.
			rnd_patient[j] = CreatePatient(data);
			if (j > 0) 
				rnd_patient[j].Parameters(EType.Mean, dist.Sample(), true);
		}
				
		// calc MCS levels
		double[,] CP = new double[data.Diagnostics.Nrow, data.Settings.Nsim];
		double[,] EP = new double[data.Diagnostics.Nrow, data.Settings.Nsim];
		// The unsampled patient supplies the TIME column and the reference row Nidx.
		patient.Model.Simulate();
		// Each iteration writes only column i of CP and EP, so the parallel writes don't overlap.
		Parallel.For(0, data.Settings.Nsim, i =>
		{
			rnd_patient[i].Model.Simulate();
			for(int j = 0; j < data.Diagnostics.Nrow; j++) 
			{
				CP[j, i] = rnd_patient[i].Model.Data[j, TAppModel.CPOP];
				EP[j, i] = rnd_patient[i].Model.Data[j, TAppModel.EPOP];
			}
		});
		
		// NB: assume identical trends over MCS sample
		double E0lim = Statistics.Median(EP.GetRow(patient.Model.Nidx));
		// Rows are independent, and each writes only its own row of data.Data.
		Parallel.For(0, data.Diagnostics.Nrow, i =>
		{
			var Cp = CP.GetRow((int)i);
			var Ep = EP.GetRow((int)i);
			
			// MCS results
			data.Data[i, DataColumns.TIME] = patient.Model.Data[i, DataColumns.TIME];
			// Column 0 comes from the unsampled patient, so CPOP and EPOP are typical values, not
			// sample statistics.
			data.Data[i, DataColumns.CPOP] = Cp[0];
			data.Data[i, DataColumns.EPOP] = Ep[0];
			data.Data[i, DataColumns.CMED] = Statistics.Median(Cp);
			data.Data[i, DataColumns.CAVE] = Statistics.Mean(Cp);
			data.Data[i, DataColumns.CLOL] = Statistics.Quantile(Cp, frac);
			data.Data[i, DataColumns.CUPL] = Statistics.Quantile(Cp, 1 - frac);
			data.Data[i, DataColumns.EMED] = Statistics.Median(Ep);
			data.Data[i, DataColumns.EAVE] = Statistics.Mean(Ep);
			data.Data[i, DataColumns.ELOL] = Statistics.Quantile(Ep, frac);
			data.Data[i, DataColumns.EUPL] = Statistics.Quantile(Ep, 1 - frac);
			// The individual curve is the median effect moved so that it starts from the patient's
			// own baseline.
			data.Data[i, DataColumns.EIND] = data.Data[i, DataColumns.EMED] + (patient.QTc - E0lim);
		});
	}
}
