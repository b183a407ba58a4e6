/*
 * Checks and maintains a machine-bound license stored as a file in the user's application data
 * folder, holding "base64(JSON payload).base64(RSA signature)". LoadLocalInfo and ActivateLicense
 * read that file and pass it through VerifyLicense, which checks the signature against the
 * embedded public key, then the hardware ID, expiry and plan fields. ActivateOnline posts the key,
 * machine fingerprint and machine name to the server and saves the returned license only after
 * VerifyLicense accepts it. GetMachineFingerprint hashes WMI and registry identifiers into a short
 * ID, which is cached in a static field for the life of the process.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Licensing;
// ================= MODELS =================
 
public class ActivationInfo
{
    /// <summary>
    /// Defaults to false, so any early return below that does not set it still reports an invalid
    /// license.
    /// </summary>
    public bool IsValid { get; set; }
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Display placeholders default to "-" so the UI can show them even when parsing stops early.
    /// </summary>
    public string LicenseKey { get; set; } = "-";
    public string CompanyName { get; set; } = "-";

    public string HardwareId { get; set; } = string.Empty;
    public string MachineName { get; set; } = Environment.MachineName;

    public string ExpiryFormatted { get; set; } = "-";
    /// <summary>
    /// Holds the LastVerified timestamp, not a day count; LoadLocalInfo fills it with that date and
    /// time.
    /// </summary>
    public string DaysRemainingText { get; set; } = "-";
    public string Edition { get; set; } = "-";
}

public class LicenseResult
{
    public bool IsValid { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Licensee { get; set; } = string.Empty;
    /// <summary>
    /// Left at default(DateTime) on every failing result; only a successful VerifyLicense sets it
    /// to the payload's Expiry.
    /// </summary>
    public DateTime Expires { get; set; }
}

// ================= VERIFIER =================
public static class LicenseManager
{
    /// <summary>
    /// Read on each access, so changing the environment variable takes effect on the next request;
    /// when it is unset, the built-in fallback address is used.
    /// </summary>
    public static string ServerUrl => Environment.GetEnvironmentVariable("DORTERO_LICENSE_SERVER") ?? "https://license-server.example";

    /// <summary>
    /// A single shared client for every request; when the 5-second timeout passes, the exception is
    /// caught in ActivateOnline and reported as a connection failure.
    /// </summary>
    private static readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// Every method reads or writes this one path, which is under the per-user roaming application
    /// data folder.
    /// </summary>
    private static readonly string _licensePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DORTERO", "license_pro.dat");

    private const string _publicKeyXml =
        "<RSAKeyValue>" +
        "<Modulus>0affyjcbRGOGX5xD/TvD+Pj59Rg+MT5Z2FxohgNpQbtRvDgEkN0GjFReTCZ2xbAX1J84Mkt7OyH+X+Rs0wbg4lnKPf5O4kohNfTNTan+3VT3MiPlV6q9omCzYK9CqbDijJybfH0aTAnICqiRhIcMGD//zdpw8PfEea38QA65L64gWttJwckcdM75WUt9oC7pRC1mSAZpR7soalYaNV0EQW7tGCULZ4OVZ6idKq9asm5RWrPU4KeWZov/1wd70JJmTMOsFOHo1uLObR+ncCP98zdH8mPIdJf9h4xQgLNT87oeL4IHzopgdTE0WX1s/RtKYbWBsYaohMHc3SWMQw33/Q==</Modulus>" +
        "<Exponent>AQAB</Exponent>" +
        "</RSAKeyValue>";

    /// <summary>
    /// Filled on the first GetMachineFingerprint call and never cleared, so hardware changes during
    /// a run are not seen.
    /// </summary>
    private static string? _cachedHwId = null;

    // =====================================================================
    // 🔥 OFFLINE VERIFY + INLINE PARSING
    // =====================================================================
    public static ActivationInfo LoadLocalInfo()
    {
        // The hardware ID is computed up front so the UI can show it even when no license file
        // exists.
        var finalLicense = new ActivationInfo
        {
            HardwareId = GetMachineFingerprint(),
            MachineName = Environment.MachineName
        };

        // Only this branch sets IsValid explicitly; every other failure path relies on its default
        // of false.
        if (!File.Exists(_licensePath))
        {
            finalLicense.IsValid = false;
            finalLicense.Message = "ไม่พบไฟล์ License";
            return finalLicense;
        }

        try
        {
            string fileContent = File.ReadAllText(_licensePath).Trim();
            var parts = fileContent.Split('.');
            // Base64 text never contains '.', so a well-formed file splits into exactly two parts:
            // the payload and the signature.
            if (parts.Length != 2)
            {
                finalLicense.Message = "License File ไม่ถูกต้อง";
                return finalLicense;
            }

            // A malformed segment makes FromBase64String throw a FormatException, which reaches
            // the catch below and is shown with its message.
            byte[] dataBytes = Convert.FromBase64String(parts[0]);
            byte[] signBytes = Convert.FromBase64String(parts[1]);

            using var rsa = RSA.Create();
            rsa.FromXmlString(_publicKeyXml);

            // The signature covers the decoded JSON bytes, not the base64 text, using SHA-256 with
            // PKCS#1 v1.5 padding.
            bool isValidSig = rsa.VerifyData(
                dataBytes,
                signBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1
            );

            if (!isValidSig)
            {
                finalLicense.Message = "ลายเซ็น License ไม่ถูกต้อง";
                return finalLicense;
            }

            // ================== PARSE JSON HERE ==================
            string jsonString = Encoding.UTF8.GetString(dataBytes);
            // GetProperty throws when a field is missing, and GetDateTime throws when a field is
            // not a date; either error lands in the catch at the end.
            using var doc = JsonDocument.Parse(jsonString);
            var root = doc.RootElement;

            // LicenseKey
            string licenseKey = root.GetProperty("LicenseKey").GetString() ?? "";
            // Masks the key for display; a 12-character "ABCD1234EFGH" becomes
            // "ABCD-XXXX-XXXX-EFGH", while keys shorter than 8 characters are shown unmasked.
            finalLicense.LicenseKey =
                licenseKey.Length >= 8
                ? licenseKey.Substring(0, 4) + "-XXXX-XXXX-" + licenseKey.Substring(licenseKey.Length - 4)
                : licenseKey;

            finalLicense.CompanyName = root.GetProperty("CompanyName").GetString() ?? "-";
            finalLicense.Edition = root.GetProperty("Plan").GetString() ?? "PRO";

            var expiry = root.GetProperty("Expiry").GetDateTime();
            var lastVerified = root.GetProperty("LastVerified").GetDateTime();

            // Year 9999 or later is treated as a lifetime license and gets a label instead of a
            // day count.
            if (expiry.Year >= 9999)
            {
                finalLicense.ExpiryFormatted = "ไม่มีกำหนด (LIFETIME)";
            }
            else
            {
                // Rounds up, so 2.3 days left shows as 3. Half a day past expiry gives -0.5, which
                // rounds to 0 and is not below zero, so it still shows as 0 days left.
                int daysLeft = (int)Math.Ceiling((expiry - DateTime.UtcNow).TotalDays);

                finalLicense.ExpiryFormatted = daysLeft < 0
                    ? $"{expiry.ToLocalTime():dd MMM yyyy} (หมดอายุแล้ว)"
                    : $"{expiry.ToLocalTime():dd MMM yyyy} (เหลือ {daysLeft} วัน)";
            }

            finalLicense.DaysRemainingText = $"{lastVerified.ToLocalTime():dd/MM/yyyy HH:mm}";

            // Verify Hardware + Plan + Expiry
            var verifyResult = VerifyLicense(fileContent, "PRO");

            // Display fields are already filled at this point, so a license for another machine or
            // an expired license still shows its details alongside the failure message.
            finalLicense.IsValid = verifyResult.IsValid;
            finalLicense.Message = verifyResult.IsValid ? "SYSTEM READY" : verifyResult.Message;

        }
        catch (Exception ex)
        {
            finalLicense.Message = "ตรวจสอบ License ล้มเหลว: " + ex.Message;
        }

        return finalLicense;
    }

    // =====================================================================
    // 🔥 ONLINE RECHECK OF LOCAL LICENSE
    // =====================================================================
    public static LicenseResult ValidateLocalLicense()
    {
        // Reuses the stored key to run a full online activation, which rewrites the local file if
        // the server issues a new license.
        if (!File.Exists(_licensePath))
            return new LicenseResult { IsValid = false, Message = "ไม่พบไฟล์ License" };

        try
        {
            var parts = File.ReadAllText(_licensePath).Trim().Split('.');
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])));

            var serial = doc.RootElement.GetProperty("LicenseKey").GetString() ?? string.Empty;
            return ActivateOnline(serial);
        }
        catch (Exception ex)
        {
            return new LicenseResult { IsValid = false, Message = "ไม่สามารถตรวจสอบ License ได้: " + ex.Message };
        }
    }

    /// <summary>
    /// Errors from the delete are swallowed, so the caller cannot tell whether the file was
    /// actually removed.
    /// </summary>
    public static void DeleteLicenseFile()
    {
        try
        {
            if (File.Exists(_licensePath))
                File.Delete(_licensePath);
        }
        catch { }
    }

    // =====================================================================
    // 🔥 HW ID
    // =====================================================================
    public static string GetMachineFingerprint()
    {
        // The check against empty only guards the first call, because the returned ID always
        // starts with "AXIS-".
        if (!string.IsNullOrEmpty(_cachedHwId))
            return _cachedHwId;

        string[] components =
        {
            GetFromWmi("Win32_Processor", "ProcessorId"),
            GetFromWmi("Win32_BaseBoard", "SerialNumber"),
            GetFromWmi("Win32_DiskDrive", "SerialNumber"),
            GetRealSystemMachineGuid()
        };

        // Blank components are dropped before joining, so a missing board serial changes the
        // joined string and therefore the resulting ID.
        string combined = string.Join("|", components.Where(x => !string.IsNullOrWhiteSpace(x)));

        using var sha256 = SHA256.Create();
        // BitConverter yields uppercase hex pairs separated by dashes; removing the dashes leaves
        // 64 hex characters.
        string hash = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(combined)))
            .Replace("-", "");

        // Only the first 12 hex characters are kept, in three groups of four, for example
        // "AXIS-1A2B-3C4D-5E6F".
        _cachedHwId = $"AXIS-{hash.Substring(0, 4)}-{hash.Substring(4, 4)}-{hash.Substring(8, 4)}";
        return _cachedHwId;
    }

    // =====================================================================
    // 🔥 ONLINE REGISTER
    // =====================================================================
    public static LicenseResult ActivateOnline(string serialNumber)
    {
        try
        {
            // The key is trimmed and upper-cased before sending, so " abcd-1234 " and "ABCD-1234"
            // produce the same request.
            var payload = new Dictionary<string, string>
            {
                ["LicenseKey"] = serialNumber.Trim().ToUpperInvariant(),
                ["HwId"] = GetMachineFingerprint(),
                ["MachineName"] = Environment.MachineName
            };

            string reqContent = JsonSerializer.Serialize(payload);
            using var content = new StringContent(reqContent, Encoding.UTF8, "application/json");

            // Task.Run runs the async call on the thread pool, so blocking with GetResult does not
            // wait on a captured UI synchronization context. The HTTP status code is not checked;
            // the body is parsed whatever the status.
            var resp = Task.Run(() => _httpClient.PostAsync($"{ServerUrl}/api/license/activate", content)).GetAwaiter().GetResult();
            string respBody = Task.Run(() => resp.Content.ReadAsStringAsync()).GetAwaiter().GetResult();

            using var doc = JsonDocument.Parse(respBody);
            var root = doc.RootElement;

            bool success = root.GetProperty("success").GetBoolean();
            string reply = root.GetProperty("message").GetString() ?? "เกิดข้อผิดพลาดภายในเซิร์ฟเวอร์";

            if (!success)
            {
                return new LicenseResult
                {
                    IsValid = false,
                    Message = reply
                };
            }

            // An absent or null license string fails VerifyLicense, which then reports an invalid
            // license rather than throwing.
            string signedLicense = root.GetProperty("license").GetString() ?? string.Empty;

            // Verify offline
            var verifyResult = VerifyLicense(signedLicense, "PRO");
            if (!verifyResult.IsValid)
            {
                return verifyResult;
            }

            // The file is written only after the returned license verifies for this machine, so a
            // rejected response never overwrites an existing valid file.
            Directory.CreateDirectory(Path.GetDirectoryName(_licensePath)!);
            File.WriteAllText(_licensePath, signedLicense);

            return verifyResult;
        }
        catch (Exception ex)
        {
            return new LicenseResult
            {
                IsValid = false,
                Message = "ไม่สามารถเชื่อมต่อ Server ได้: " + ex.Message
            };
        }
    }

    // =====================================================================
    // 🔥 AUTO HEARTBEAT
    // =====================================================================
    public static LicenseResult ActivateLicense(string currentSerial)
    {
        if (!File.Exists(_licensePath))
             return new LicenseResult { IsValid = false, Message = "ไม่พบไฟล์ License" };

        string contentToUse = File.ReadAllText(_licensePath).Trim();

        // The result returned below is the one for the file as it was read here, even if the
        // silent renewal that follows replaces the file.
        var verifyLocal = VerifyLicense(contentToUse, currentSerial);
        if (verifyLocal.IsValid)
        {
            CheckAndSilentRenew(contentToUse);
            return verifyLocal;
        }

        return verifyLocal;
    }

    /// <summary>
    /// Every failure, including a failed online call, is swallowed so that renewal never affects
    /// the result that ActivateLicense returns.
    /// </summary>
    private static void CheckAndSilentRenew(string signedLicense)
    {
        try
        {
            var parts = signedLicense.Split('.');
            if (parts.Length != 2)
                return;

            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])));

            var last = doc.RootElement.GetProperty("LastVerified").GetDateTime();

            if ((last - DateTime.UtcNow).TotalDays < 6)
            {
                var serial = doc.RootElement.GetProperty("LicenseKey").GetString() ?? string.Empty;
                // The result is ignored; on success, ActivateOnline has already written the new
                // license file.
                ActivateOnline(serial);
            }
        }
        catch { }
    }

    // =====================================================================
    // 🔥 OFFLINE VERIFY CORE
    // =====================================================================
    private static LicenseResult VerifyLicense(string signedLicense, string expectedSerial)
    {
        try
        {
            var parts = signedLicense.Split('.');
            if (parts.Length != 2)
            {
                return new LicenseResult { IsValid = false, Message = "License ไม่ถูกต้อง" };
            }

            byte[] dataBytes = Convert.FromBase64String(parts[0]);
            byte[] signBytes = Convert.FromBase64String(parts[1]);

            using var rsa = RSA.Create();
            rsa.FromXmlString(_publicKeyXml);

            if (!rsa.VerifyData(dataBytes, signBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return new LicenseResult { IsValid = false, Message = "ลายเซ็น License ไม่ถูกต้อง" };
            }

            // Reached only for payloads whose signature matches, so the fields below come from the
            // license issuer.
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(dataBytes));
            var root = doc.RootElement;

            // Hardware ID
            var clientHwId = root.GetProperty("HwId").GetString();
            // A null HwId is compared as empty, and the comparison ignores case.
            if (!string.Equals(clientHwId ?? string.Empty, GetMachineFingerprint(), StringComparison.OrdinalIgnoreCase))
            {
                return new LicenseResult { IsValid = false, Message = "License นี้ผูกกับเครื่องอื่น ไม่สามารถใช้ร่วมกันได้" };
            }

            // Expiry
            var expiry = root.GetProperty("Expiry").GetDateTime();
            var lastVerified = root.GetProperty("LastVerified").GetDateTime();

            if (DateTime.UtcNow > expiry)
            {
                return new LicenseResult { IsValid = false, Message = "License หมดอายุ" };
            }

            if (DateTime.UtcNow > lastVerified)
            {
                return new LicenseResult { IsValid = false, Message = "License หมดอายุ" };
            }

            // Plan
            var clientPlan = root.GetProperty("Plan").GetString() ?? "PRO";

            if (expectedSerial != "PRO" &&
                clientPlan.IndexOf("PRO", StringComparison.OrdinalIgnoreCase) < 0 &&
                clientPlan.IndexOf(expectedSerial, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return new LicenseResult { IsValid = false, Message = $"License นี้ไม่สามารถใช้สิทธิ์ใน {expectedSerial} ได้" };
            }

            return new LicenseResult
            {
                IsValid = true,
                Message = "SYSTEM READY",
                Licensee = root.GetProperty("CompanyName").GetString() ?? "",
                Expires = expiry
            };
        }
        catch (Exception ex)
        {
            return new LicenseResult { IsValid = false, Message = "Parse License error: " + ex.Message };
        }
    }

    /// <summary>
    /// Returns the first value that is not empty and does not contain "To be filled" or "Default"
    /// in any case. With several disks, the first drive that qualifies wins, and any WMI error
    /// gives an empty string.
    /// </summary>
    private static string GetFromWmi(string wmiClass, string field)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {field} FROM {wmiClass}");
            foreach (ManagementObject obj in searcher.Get())
            {
                string val = obj[field]?.ToString()?.Trim() ?? "";
                if (!string.IsNullOrEmpty(val) &&
                    val.IndexOf("To be filled", StringComparison.OrdinalIgnoreCase) < 0 &&
                    val.IndexOf("Default", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return val;
                }
            }
        }
        catch { }
        return string.Empty;
    }

    private static string GetRealSystemMachineGuid()
    {
        try
        {
            // A missing key or value, or a denied registry read, yields an empty string, which the
            // fingerprint then leaves out.
            using var registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return registryKey?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch { return string.Empty; }
    }
}
