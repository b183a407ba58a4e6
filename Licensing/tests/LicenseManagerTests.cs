using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Licensing;
using Xunit;

namespace Licensing.Tests;

/// <summary>
/// Keeps the licence file under a temporary application-data folder and runs the licence server
/// stand-in on a free loopback port, with DORTERO_LICENSE_SERVER pointing at it.
/// </summary>
public sealed class LicenseServerFixture : IDisposable
{
    public readonly string LicensePath;
    public readonly string ServerUrl = $"http://127.0.0.1:{FreePort()}";
    private readonly Process _server;

    public LicenseServerFixture()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        LicensePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DORTERO", "license_pro.dat");
        Environment.SetEnvironmentVariable("DORTERO_LICENSE_SERVER", ServerUrl);
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "LicenseServer.dll")}\" {ServerUrl}/")
        {
            RedirectStandardOutput = true
        })!;
        _server.StandardOutput.ReadLine();
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _server.Kill();
}

public class LicenseManagerTests : IClassFixture<LicenseServerFixture>
{
    private const string NoFile = "ไม่พบไฟล์ License";
    private const string BadSignature = "ลายเซ็น License ไม่ถูกต้อง";
    private readonly LicenseServerFixture _fixture;

    public LicenseManagerTests(LicenseServerFixture fixture)
    {
        _fixture = fixture;
        LicenseManager.DeleteLicenseFile();
    }

    /// <summary>A licence in the right form whose signature was not made with the signing key.</summary>
    private void WriteForgedLicense(string key)
    {
        var payload = $"{{\"LicenseKey\":\"{key}\",\"HwId\":\"{LicenseManager.GetMachineFingerprint()}\",\"CompanyName\":\"Forged Co\"," +
            "\"Plan\":\"PRO\",\"Expiry\":\"2099-01-01T00:00:00Z\",\"LastVerified\":\"2099-01-01T00:00:00Z\"}";
        Directory.CreateDirectory(Path.GetDirectoryName(_fixture.LicensePath)!);
        File.WriteAllText(_fixture.LicensePath,
            Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "." + Convert.ToBase64String(new byte[256]));
    }

    [Fact]
    public void InfoShowsMachineIdWhenNoLicenseFile()
    {
        var info = LicenseManager.LoadLocalInfo();

        Assert.False(info.IsValid);
        Assert.Equal(NoFile, info.Message);
        Assert.Equal(LicenseManager.GetMachineFingerprint(), info.HardwareId);
        Assert.Equal("-", info.LicenseKey);
    }

    [Fact]
    public void ActivateReturnsServerRefusalAndWritesNoFile()
    {
        var result = LicenseManager.ActivateOnline(" demo-key-1234 ");

        Assert.False(result.IsValid);
        Assert.Contains("DEMO-KEY-1234", result.Message);
        Assert.False(File.Exists(_fixture.LicensePath));
    }

    [Fact]
    public void ValidateAsksServerAgainWithStoredKey()
    {
        WriteForgedLicense("STORED-KEY-5678");

        var result = LicenseManager.ValidateLocalLicense();

        Assert.False(result.IsValid);
        Assert.Contains("STORED-KEY-5678", result.Message);
    }

    [Fact]
    public void HeartbeatAndInfoReportForgedSignature()
    {
        WriteForgedLicense("FORGED-KEY-0001");

        Assert.Equal(BadSignature, LicenseManager.ActivateLicense("PRO").Message);
        var info = LicenseManager.LoadLocalInfo();
        Assert.False(info.IsValid);
        Assert.Equal(BadSignature, info.Message);
        Assert.Equal("-", info.CompanyName);
    }

    [Fact]
    public void DeleteRemovesLicenseFile()
    {
        WriteForgedLicense("FORGED-KEY-0002");

        LicenseManager.DeleteLicenseFile();

        Assert.False(File.Exists(_fixture.LicensePath));
    }

    [Fact]
    public void FingerprintHasAxisFormAndIsStable()
    {
        var fingerprint = LicenseManager.GetMachineFingerprint();

        Assert.Matches(new Regex("^AXIS-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$"), fingerprint);
        Assert.Equal(fingerprint, LicenseManager.GetMachineFingerprint());
    }

    [Fact]
    public void EveryCheckReportsMissingLicenseFile()
    {
        Assert.Equal(NoFile, LicenseManager.ValidateLocalLicense().Message);
        Assert.Equal(NoFile, LicenseManager.ActivateLicense("PRO").Message);
    }

    [Fact]
    public void FileNotInTwoPartsIsRejected()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_fixture.LicensePath)!);
        File.WriteAllText(_fixture.LicensePath, "a.b.c");

        Assert.Equal("License File ไม่ถูกต้อง", LicenseManager.LoadLocalInfo().Message);
        Assert.Equal("License ไม่ถูกต้อง", LicenseManager.ActivateLicense("PRO").Message);
    }

    [Fact]
    public void UnreachableServerGivesConnectionFailure()
    {
        Environment.SetEnvironmentVariable("DORTERO_LICENSE_SERVER", $"http://127.0.0.1:{LicenseServerFixture.FreePort()}");
        try
        {
            var result = LicenseManager.ActivateOnline("DEMO-KEY-1234");

            Assert.False(result.IsValid);
            Assert.StartsWith("ไม่สามารถเชื่อมต่อ Server ได้: ", result.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DORTERO_LICENSE_SERVER", _fixture.ServerUrl);
        }
    }
}
