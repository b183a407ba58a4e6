// The example a caller of the licensing library would write: one verb a call.
using Licensing;

static void Print(LicenseResult result) =>
    Console.WriteLine($"IsValid: {result.IsValid}\nMessage: {result.Message}");

switch (args.FirstOrDefault())
{
    case "info":
        var info = LicenseManager.LoadLocalInfo();
        Console.WriteLine($"IsValid: {info.IsValid}\nMessage: {info.Message}\nLicenseKey: {info.LicenseKey}\n" +
            $"CompanyName: {info.CompanyName}\nHardwareId: {info.HardwareId}\nMachineName: {info.MachineName}\n" +
            $"ExpiryFormatted: {info.ExpiryFormatted}\nDaysRemainingText: {info.DaysRemainingText}\nEdition: {info.Edition}");
        break;
    case "activate" when args.Length > 1:
        Print(LicenseManager.ActivateOnline(args[1]));
        break;
    case "validate":
        Print(LicenseManager.ValidateLocalLicense());
        break;
    case "heartbeat" when args.Length > 1:
        Print(LicenseManager.ActivateLicense(args[1]));
        break;
    case "delete":
        LicenseManager.DeleteLicenseFile();
        Console.WriteLine("License file deleted");
        break;
    case "fingerprint":
        Console.WriteLine(LicenseManager.GetMachineFingerprint());
        break;
    default:
        Console.WriteLine("usage: LicensingExample info | activate KEY | validate | heartbeat PLAN | delete | fingerprint");
        return 1;
}
return 0;
