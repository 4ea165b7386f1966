using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using ValneRo.App;

namespace ValneRo.License;

/// <summary>
/// Trial period and activation. State lives in the table _sys_identity of the memory database
/// (dataDir/valnero.db), rows "secret" (random per-install key), "trial" ("start|last_seen|hmac",
/// UTC ticks) and "license" (an activation code), plus a witness file dataDir/.sysid ("start|hmac").
/// The start is also kept once per machine user in the local application-data folder,
/// ValneRo/.sysid ("start|hmac", the HMAC keyed by the Pepper and the machine code): a data folder
/// takes the earlier of its own start and the machine's, so a new data folder continues the trial.
/// The trial starts at the first start on the machine and ends after TrialDays. It counts as ended
/// when the rows are missing or altered while the witness exists, when the witness names another
/// start, when the machine record is altered, or while the clock is earlier than the last time seen
/// (or than the machine's start). Deleting the data folder and the machine record starts over.
/// An activation code is an ECDSA P-256 signature (base64) over "ValneRo|&lt;machine code&gt;", checked
/// against the public key below; its private key was discarded when it was generated, so no
/// code made here activates.
/// </summary>
public sealed class LicenseManager
{
    private const int DefaultTrialDays = 30;
    private const string Pepper = "ValneRo.License.v1";
    private const string ActivationPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEcpFCu3vlfje9ifQ1R7qy/IyzKWWXhHDVAr0TaSYqJUTrNTu05QQrIQHHJOIewfOFU8MJ8CiE+k+D3fmJCWrDHA==";
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(10);

    private readonly string _connStr;
    private readonly string _witnessPath;
    private readonly string _machinePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "ValneRo", ".sysid");
    private readonly int _trialDays;
    private readonly Func<DateTime> _clock;
    private readonly object _lock = new();
    private readonly string _machineCode = ComputeMachineCode();
    private byte[] _key = Array.Empty<byte>();
    private DateTime _start, _lastSeen;
    private string? _broken;
    private string? _licenseCode;

    /// <param name="dbPath">null: dataDir/valnero.db, the database MemoryDb creates.</param>
    /// <param name="trialDays">null: 30.</param>
    /// <param name="clock">null: DateTime.Now (tests move time with it).</param>
    public LicenseManager(string dataDir, string? dbPath, int? trialDays, Func<DateTime>? clock)
    {
        _connStr = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath ?? Path.Combine(dataDir, "valnero.db"),
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 30,
            Pooling = false
        }.ToString();
        _witnessPath = Path.Combine(dataDir, ".sysid");
        _trialDays = trialDays ?? DefaultTrialDays;
        _clock = clock ?? (() => DateTime.Now);
        try { Load(); }
        catch (Exception ex) { _broken = "授权记录读取失败"; AppLog.Log($"[授权] 授权记录读取失败，按试用期已结束处理: {ex.Message}"); }
    }

    private DateTime UtcNow => _clock().ToUniversalTime();

    public LicenseStatusInfo GetStatus()
    {
        lock (_lock) return Evaluate();
    }

    public bool CanTranscribe() => GetStatus().Status != "expired";

    public (bool ok, string msg, LicenseStatusInfo status) Activate(string code)
    {
        lock (_lock)
        {
            code = code.Trim();
            if (code == "") return (false, "请输入激活码", Evaluate());
            if (!VerifyCode(code))
            {
                AppLog.Log($"[授权] 激活失败：激活码无效（机器码 {_machineCode}）");
                return (false, "激活码无效或与本机机器码不匹配，激活失败", Evaluate());
            }
            Put("license", code);
            _licenseCode = code;
            AppLog.Log($"[授权] 软件已激活（机器码 {_machineCode}）");
            return (true, "激活成功，软件已正式授权", Evaluate());
        }
    }

    public (bool ok, string msg, string code, LicenseStatusInfo status) Deactivate()
    {
        lock (_lock)
        {
            if (_licenseCode == null) return (false, "软件尚未激活，无需解除激活", "", Evaluate());
            var code = _licenseCode;
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM _sys_identity WHERE key = 'license';";
                cmd.ExecuteNonQuery();
            }
            _licenseCode = null;
            AppLog.Log($"[授权] 已解除本机激活（机器码 {_machineCode}）");
            return (true, "已解除本机激活，请妥善保存激活码", code, Evaluate());
        }
    }

    /// <summary>
    /// "&lt;unix seconds&gt;.&lt;machine code&gt;.&lt;hmac&gt;", the HMAC keyed by the install secret;
    /// null when transcription is not allowed.
    /// </summary>
    public string? GenerateEngineAuthToken()
    {
        if (!CanTranscribe()) return null;
        var ts = new DateTimeOffset(UtcNow).ToUnixTimeSeconds();
        return $"{ts}.{_machineCode}.{Sign($"engine|{_machineCode}|{ts}")[..32]}";
    }

    private LicenseStatusInfo Evaluate()
    {
        var s = new LicenseStatusInfo { TrialDays = _trialDays, MachineCode = _machineCode };
        if (_licenseCode != null)
        {
            s.Status = "activated";
            s.IsActivated = true;
            s.Message = "软件已激活，授权有效";
            return s;
        }
        s.Status = "expired";
        s.IsExpired = true;
        if (_broken != null)
        {
            s.Message = $"{_broken}，试用期按已结束处理，请激活软件授权后继续使用";
            return s;
        }
        var now = UtcNow;
        var end = _start.AddDays(_trialDays);
        s.TrialStart = _start.ToLocalTime();
        s.TrialEnd = end.ToLocalTime();
        if (now < _lastSeen - ClockSkew)
        {
            s.Message = "检测到系统时间早于上次运行时间，试用期按已结束处理，请校正系统时间或激活软件授权";
            return s;
        }
        if (now > _lastSeen.AddMinutes(1))
        {
            try { _lastSeen = now; PutTrial(); }
            catch (Exception ex) { AppLog.Log($"[授权] 更新授权记录失败: {ex.Message}"); }
        }
        if (now >= end)
        {
            s.Message = $"{_trialDays} 天试用期已于 {s.TrialEnd:yyyy-MM-dd HH:mm} 结束，请使用本机机器码获取激活码并激活软件授权后继续使用";
            return s;
        }
        s.Status = "trial";
        s.IsExpired = false;
        s.IsTrial = true;
        s.DaysLeft = (int)Math.Ceiling((end - now).TotalDays);
        s.Message = $"试用期剩余 {s.DaysLeft} 天（至 {s.TrialEnd:yyyy-MM-dd}），到期后需激活软件授权才能继续转写";
        return s;
    }

    private void Load()
    {
        var rows = new Dictionary<string, string>();
        using (var conn = Open())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS _sys_identity (key TEXT PRIMARY KEY, value TEXT NOT NULL, updated_at INTEGER NOT NULL); SELECT key, value FROM _sys_identity;";
            using var r = cmd.ExecuteReader();
            while (r.Read()) rows[r.GetString(0)] = r.GetString(1);
        }
        var witness = File.Exists(_witnessPath) ? File.ReadAllText(_witnessPath).Trim() : null;
        var machine = File.Exists(_machinePath) ? File.ReadAllText(_machinePath).Trim() : null;
        var machineStart = long.MaxValue;
        if (machine != null && (!long.TryParse(machine.Split('|')[0], out machineStart) || !FixedEquals(machine, MachineRecord(machineStart))))
        {
            Fail("授权记录缺失或被篡改");
            return;
        }

        if (!rows.ContainsKey("secret") && !rows.ContainsKey("trial") && witness == null)
        {
            _key = DeriveKey(RandomNumberGenerator.GetBytes(32), out var secret);
            _start = _lastSeen = UtcNow;
            Put("secret", secret);
            PutTrial();
            WriteWitness();
            if (machine == null) AppLog.Log($"[授权] 首次启动，{_trialDays} 天试用期开始，至 {_start.AddDays(_trialDays).ToLocalTime():yyyy-MM-dd}");
            MergeMachineStart(machineStart);
            return;
        }

        var trial = rows.GetValueOrDefault("trial")?.Split('|');
        if (!rows.TryGetValue("secret", out var sec) || trial is not { Length: 3 }
            || !long.TryParse(trial[0], out var start) || !long.TryParse(trial[1], out var seen))
        {
            Fail("授权记录缺失或被篡改");
            return;
        }
        _key = DeriveKey(Convert.FromBase64String(sec), out _);
        if (!FixedEquals(trial[2], Sign($"trial|{start}|{seen}")))
        {
            Fail("授权记录缺失或被篡改");
            return;
        }
        _start = new DateTime(start, DateTimeKind.Utc);
        _lastSeen = new DateTime(seen, DateTimeKind.Utc);
        if (witness == null) WriteWitness();
        else if (!FixedEquals(witness, $"{start}|{Sign($"witness|{start}")}"))
        {
            Fail("授权记录缺失或被篡改");
            return;
        }
        MergeMachineStart(machineStart);
        if (rows.TryGetValue("license", out var code) && VerifyCode(code)) _licenseCode = code;
    }

    /// <summary>
    /// The earlier start counts; the machine's start is also a time already seen. Writes the machine
    /// record when it is missing or later.
    /// </summary>
    private void MergeMachineStart(long machineStart)
    {
        if (machineStart != long.MaxValue && machineStart != _start.Ticks)
        {
            _lastSeen = new DateTime(Math.Max(_lastSeen.Ticks, machineStart), DateTimeKind.Utc);
            _start = new DateTime(Math.Min(_start.Ticks, machineStart), DateTimeKind.Utc);
            PutTrial();
            WriteWitness();
        }
        if (machineStart > _start.Ticks)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_machinePath)!);
            File.WriteAllText(_machinePath, MachineRecord(_start.Ticks));
        }
    }

    /// <summary>"start|hmac", keyed by HMAC(Pepper, machine code): no key in the data folder.</summary>
    private string MachineRecord(long start) => $"{start}|{Convert.ToHexString(HMACSHA256.HashData(
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(Pepper), Encoding.UTF8.GetBytes(_machineCode)), Encoding.UTF8.GetBytes($"machine|{start}")))}";

    private void Fail(string reason)
    {
        _broken = reason;
        AppLog.Log($"[授权] {reason}，试用期按已结束处理");
    }

    private bool VerifyCode(string code)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ActivationPublicKey), out _);
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes($"ValneRo|{_machineCode}"), Convert.FromBase64String(code), HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    private static byte[] DeriveKey(byte[] secret, out string secretText)
    {
        secretText = Convert.ToBase64String(secret);
        return HMACSHA256.HashData(Encoding.UTF8.GetBytes(Pepper), secret);
    }

    private string Sign(string data) => Convert.ToHexString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(data)));

    private static bool FixedEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private void PutTrial() => Put("trial", $"{_start.Ticks}|{_lastSeen.Ticks}|{Sign($"trial|{_start.Ticks}|{_lastSeen.Ticks}")}");

    private void WriteWitness() => File.WriteAllText(_witnessPath, $"{_start.Ticks}|{Sign($"witness|{_start.Ticks}")}");

    private void Put(string key, string value)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO _sys_identity (key, value, updated_at) VALUES ($k, $v, $t) ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at;";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.Parameters.AddWithValue("$t", new DateTimeOffset(UtcNow).ToUnixTimeSeconds());
        cmd.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA busy_timeout = 30000;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    /// <summary>16 hex digits in groups of four from the OS machine id and the host name.</summary>
    private static string ComputeMachineCode()
    {
        var id = "";
        try
        {
            if (OperatingSystem.IsWindows())
                id = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? "";
            else if (new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }.FirstOrDefault(File.Exists) is { } p)
                id = File.ReadAllText(p).Trim();
        }
        catch { }
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"ValneRo|{id}|{Environment.MachineName}")), 0, 8);
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }
}
