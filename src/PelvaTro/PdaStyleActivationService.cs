/*
 * Decides whether the program may start by hashing machine identifiers into a device id, then
 * checking a machine-scoped, DPAPI-encrypted cache file before querying an HTTP activation
 * endpoint. CheckOnlineAsync drives the flow. A cached "registered" entry for the same device id
 * returns at once, with no network call. Otherwise the server's status decides: a registered
 * answer is written to the cache, and any other answer clears it. Timeouts and request failures
 * give a result whose CanStart is false.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PelvaTro;

/// <summary>
/// PDA 报表的 PHP 激活：硬件标识 → activate.php → 仅 registered 允许启动。
/// </summary>
public sealed class PdaStyleActivationService
{
    private const string ApiUrl = "https://activation.example/activate.php";
    /// <summary>
    /// Used both for the linked token's CancelAfter and for HttpClient.Timeout, so either limit
    /// ends the request after five seconds.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Mixed into the device id hash, so one machine yields a different id for each device type.
    /// </summary>
    private readonly string _deviceType;
    private readonly string _productName;

    public PdaStyleActivationService(string deviceType, string productName)
    {
        _deviceType = deviceType;
        _productName = productName;
    }

    public async Task<ActivationCheckResult> CheckOnlineAsync(CancellationToken cancellationToken = default)
    {
        var deviceId = GetDeviceId();
        var localCache = LoadCache();

        // Both comparisons ignore case; a match skips the server entirely.
        if (localCache != null
            && string.Equals(localCache.Status, "registered", StringComparison.OrdinalIgnoreCase)
            && string.Equals(localCache.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            return new ActivationCheckResult
            {
                CanStart = true,
                DeviceId = deviceId,
                Status = "registered",
                Message = "设备已注册（本地授权）",
                LocalCacheSaved = true
            };
        }

        // A cache written under a different device id, because a machine identifier or the device
        // type changed, is deleted before the server is asked.
        if (localCache != null && !string.Equals(localCache.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            ClearCache();
        }

        try
        {
            // Linking lets either the caller's token or the five-second limit cancel. Both surface
            // as OperationCanceledException, which is caught below.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(Timeout);

            var url = ApiUrl + "?device_id=" + Uri.EscapeDataString(deviceId);
            using var client = new HttpClient { Timeout = Timeout };
            client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true
            };

            var raw = await client.GetStringAsync(url, cts.Token).ConfigureAwait(false);
            // A body of JSON null deserializes to null and is replaced with an empty response,
            // whose missing status then becomes "error".
            var response = JsonSerializer.Deserialize<ApiResponse>(raw, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new ApiResponse();

            // Trimming lets " registered " still match below; a missing status counts as "error".
            var status = (response.status ?? "error").Trim();
            var message = response.message ?? "";
            // The server's id is only stored in the cache; the local deviceId stays the value
            // compared on later runs.
            var apiDeviceId = string.IsNullOrWhiteSpace(response.device_id)
                ? deviceId
                : response.device_id!.Trim();

            if (status.Equals("registered", StringComparison.OrdinalIgnoreCase))
            {
                // An exception thrown while writing the cache here is caught by the general
                // handler below, so the result is then CanStart false.
                SaveCache(new ActivationCache
                {
                    DeviceId = deviceId,
                    Status = "registered",
                    LastCheckTime = DateTimeOffset.Now,
                    ApiDeviceId = apiDeviceId
                });

                return new ActivationCheckResult
                {
                    CanStart = true,
                    DeviceId = deviceId,
                    Status = "registered",
                    Message = string.IsNullOrWhiteSpace(message) ? "设备已注册" : message,
                    LocalCacheSaved = true
                };
            }

            // Any status other than registered removes the cache, so the next start must ask the
            // server again.
            ClearCache();
            return new ActivationCheckResult
            {
                CanStart = false,
                DeviceId = deviceId,
                Status = status,
                Message = string.IsNullOrWhiteSpace(message) ? "设备未注册或已禁用。" : message,
                LocalCacheSaved = false
            };
        }
        catch (OperationCanceledException)
        {
            // Covers both the caller's cancellation and either five-second limit.
            return Fail(deviceId, "timeout", "激活服务器连接超时，请检查网络后重新启动。", localCacheSaved: false);
        }
        catch (Exception ex)
        {
            // Non-success HTTP codes (GetStringAsync throws) and malformed JSON also land here,
            // with the exception text appended to the message.
            return Fail(deviceId, "error", "无法连接激活服务器：" + ex.Message, localCacheSaved: false);
        }
    }

    private static ActivationCheckResult Fail(string deviceId, string status, string message, bool localCacheSaved)
    {
        return new ActivationCheckResult
        {
            CanStart = false,
            DeviceId = deviceId,
            Status = status,
            Message = message,
            LocalCacheSaved = localCacheSaved
        };
    }

    public string GetDeviceId()
    {
        var machineGuid = ReadMachineGuid();
        var mac = ReadPrimaryMac();
        // Example: "guid|host|mac|type" is hashed with SHA-256 and hex-encoded to 64 uppercase
        // characters. The first 24 characters (12 bytes) get the "WIN_" prefix, giving a
        // 28-character id.
        var raw = machineGuid + "|" + Environment.MachineName + "|" + mac + "|" + _deviceType;

        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        return "WIN_" + Convert.ToHexString(hash)[..24];
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        catch
        {
            // 无注册表权限时忽略
        }

        // With this fallback, the machine name appears twice in the hashed string.
        return Environment.MachineName;
    }

    private static string ReadPrimaryMac()
    {
        try
        {
            // Takes the first interface, in enumeration order, that is up, is not loopback and has
            // a non-empty address. It returns "" when there is none or enumeration throws.
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up)
                .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(x => x.GetPhysicalAddress()?.ToString() ?? "")
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

            return mac ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static string CachePath
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "OBSAREN",
                "Report");
            // CreateDirectory does nothing if the folder exists, so every read or write finds the
            // folder present.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "activation.dat");
        }
    }

    private static ActivationCache? LoadCache()
    {
        try
        {
            if (!File.Exists(CachePath))
            {
                return null;
            }

            var encrypted = File.ReadAllText(CachePath, Encoding.ASCII).Trim();
            if (string.IsNullOrWhiteSpace(encrypted))
            {
                return null;
            }

            var raw = Convert.FromBase64String(encrypted);
            // With LocalMachine scope, any account on this machine can decrypt the blob. A file
            // copied to another machine fails to decrypt and is cleared in the catch below.
            var plain = ProtectedData.Unprotect(raw, null, DataProtectionScope.LocalMachine);
            var json = Encoding.UTF8.GetString(plain);
            return JsonSerializer.Deserialize<ActivationCache>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch
        {
            // Any failure while reading, base64-decoding, decrypting or parsing deletes the file
            // and is treated as having no cache.
            ClearCache();
            return null;
        }
    }

    private static void SaveCache(ActivationCache cache)
    {
        var json = JsonSerializer.Serialize(cache);
        var plain = Encoding.UTF8.GetBytes(json);
        var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);
        // Overwrites the whole file with base64 text so it can be read back as ASCII.
        File.WriteAllText(CachePath, Convert.ToBase64String(encrypted), Encoding.ASCII);
    }

    private static void ClearCache()
    {
        // Errors are swallowed, so clearing never throws into the activation flow.
        try
        {
            if (File.Exists(CachePath))
            {
                File.Delete(CachePath);
            }
        }
        catch
        {
            // 忽略
        }
    }

    public sealed class ActivationCheckResult
    {
        /// <summary>
        /// True only on a registered cache hit or a registered server answer.
        /// </summary>
        public bool CanStart { get; init; }
        public string DeviceId { get; init; } = "";
        public string Status { get; init; } = "error";
        public string Message { get; init; } = "";
        public bool LocalCacheSaved { get; init; }
    }

    /// <summary>
    /// Persisted shape. It is serialized with default property names and read back
    /// case-insensitively.
    /// </summary>
    private sealed class ActivationCache
    {
        public string DeviceId { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTimeOffset LastCheckTime { get; set; }
        public string ApiDeviceId { get; set; } = "";
    }

    /// <summary>
    /// Lowercase property names mirror the server's JSON keys, which are also matched
    /// case-insensitively.
    /// </summary>
    private sealed class ApiResponse
    {
        public bool success { get; set; }
        public string? status { get; set; }
        public string? message { get; set; }
        public string? device_id { get; set; }
    }
}
