/*
 * Simulates an adult initiation regimen with Nsim 500 and a QTc of 400. It prints the diagnostics,
 * then every 60th row of the concentration and effect table.
 */
using SotaLib;

// adult initiation: 75 mg IV over 1 h, then 80 mg PO every 12 h from 4 h on
var data = new SotaData { Regimen = new double[,] { { 0, 75, 0, 1, 1, 4 }, { 1, 80, 12, 0, 0, 0 } } };
data.Patient.QTc = 400;
data.Settings.Nsim = 500;
new SotaServer().Simulate(data);

var d = data.Diagnostics;
Console.WriteLine($"Error {d.Error ?? "none"}, Th1 {d.Th1:F2} h, Th2 {d.Th2:F2} h, Tss {d.Tss:F0} h, Ndos {d.Ndos}, Nrow {d.Nrow}, Tsim {d.Tsim} h");
// With no table, only the diagnostics line is printed.
if (data.Data == null)
	return;
Console.WriteLine("time h\tCPOP\tCMED\tCLOL\tCUPL ng/mL\tEIND msec");
for (int i = 0; i < d.Nrow; i += 60)
	Console.WriteLine($"{data.Data[i, DataColumns.TIME]:F1}\t{data.Data[i, DataColumns.CPOP]:F0}\t{data.Data[i, DataColumns.CMED]:F0}\t{data.Data[i, DataColumns.CLOL]:F0}\t{data.Data[i, DataColumns.CUPL]:F0}\t{data.Data[i, DataColumns.EIND]:F1}");
