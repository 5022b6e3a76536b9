// A program's part: joins the library's classes and runs one licence job.
// dotnet run --project example -- BASE_ADDRESS status|trial|activate|revalidate|release [ARGS]
using Dravonix.Licencias.Cliente;

// Gives null instead of throwing when an argument is missing, so optional positions can fall back
// to defaults or stay null.
string? Arg(int index) => args.Length > index ? args[index] : null;

// With no first argument, the base address falls back to LicenseOptions.ServerAddress.
var options = new LicenseOptions { SoftwareCode = "EJEMPLO", BaseAddress = new Uri(Arg(0) ?? LicenseOptions.ServerAddress) };
var store = new LicenseStore();
var manager = new LicenseManager(options, store, new LicenseClient(options), new PortableMachineFingerprint());

// Each `when` guard needs the command's required arguments: "trial" needs email and name at 2 and
// 3, and "activate" needs key, email and name at 2 to 4. With too few, the default arm gives null.
LicenseState? state = Arg(1) switch
{
    "status" => manager.Resolve(),
    "trial" when args.Length >= 4 => await manager.StartTrialAsync(args[2], args[3], Arg(4)),
    "activate" when args.Length >= 5 => await manager.ActivateAsync(args[2], args[3], args[4], Arg(5)),
    "revalidate" => await manager.RevalidateAsync(),
    "release" => await manager.ReleaseAsync(),
    _ => null,
};

// A null state means an unknown or incomplete command, so usage goes to stderr and the exit code
// is 2.
if (state is null)
{
    Console.Error.WriteLine("usage: BASE_ADDRESS status | trial EMAIL NAME [COMPANY] | activate KEY EMAIL NAME [COMPANY] | revalidate | release");
    return 2;
}

Console.WriteLine($"Status:           {state.Status}");
// The guard and the revalidation check are printed beside the raw status so each decision can be
// compared with it.
Console.WriteLine($"CanOpenSession:   {LicenseGuard.CanOpenSession(state)}");
Console.WriteLine($"Reason:           {LicenseGuard.Reason(state)?.Key}");
Console.WriteLine($"ShouldWarn:       {LicenseGuard.ShouldWarn(state, manager.Now, options)}");
Console.WriteLine($"ShouldRevalidate: {manager.ShouldRevalidate(state)}");
Console.WriteLine($"Message:          {state.Message}");
Console.WriteLine($"Text:             {state.Text?.Key} {state.Text?.Argument}");
Console.WriteLine($"Fingerprint:      {manager.Fingerprint}");
Console.WriteLine($"File:             {store.FilePath}");
return 0;
