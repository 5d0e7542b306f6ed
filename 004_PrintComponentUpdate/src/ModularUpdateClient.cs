using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PrintComponent.Abstractions;

namespace PrintComponent.Update;

/// <summary>
/// Checks a release list, downloads and verifies module packages, installs them under the
/// registry's modules root, stages the host package for a script-driven swap after exit, and
/// reports installed versions on a heartbeat.
/// </summary>
public sealed class ModularUpdateClient : IDisposable
{
    /// <summary>
    /// Not readonly because ApplyOptions replaces the client when the server address changes.
    /// </summary>
    private HttpClient _http;
    private readonly UpdateOptions _options;
    private readonly MachineIdentity _identity;
    private readonly LocalModuleRegistry _registry;
    private readonly string _stagingDir;
    private readonly string _packagesDir;
    private CancellationTokenSource? _heartbeatCts;
    /// <summary>
    /// Set only by ApplyOptions when a "host" package passes all checks; HasStagedHostUpdate also
    /// requires the file to still exist.
    /// </summary>
    private string? _stagedHostPackage;
    private ModulePackageInfo? _stagedHostInfo;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>宿主替换脚本：等待宿主退出后覆盖安装目录并重新启动。</summary>
    private const string HostUpdaterScript = """
        param(
          [int]$TargetPid,
          [string]$ZipPath,
          [string]$InstallDir,
          [string]$ExeName,
          [string]$Version,
          [string]$LogPath
        )
        $ErrorActionPreference = 'Stop'
        function Write-Log([string]$Message) {
          "[$(Get-Date -Format o)] $Message" | Out-File $LogPath -Append -Encoding utf8
        }
        function Stop-InstallProcesses {
          Get-Process -ErrorAction SilentlyContinue | Where-Object {
            try {
              $p = $_.Path
              if ([string]::IsNullOrWhiteSpace($p)) { return $false }
              return $p.StartsWith($InstallDir.TrimEnd('\') + '\', [System.StringComparison]::OrdinalIgnoreCase)
            } catch { return $false }
          } | ForEach-Object {
            Write-Log ("结束残留进程 PID={0} Name={1}" -f $_.Id, $_.ProcessName)
            Stop-Process -Id $_.Id -Force -ErrorAction SilentlyContinue
          }
        }
        function Copy-TreeWithRetry([string]$Source, [string]$Destination) {
          Get-ChildItem -LiteralPath $Source -Force | ForEach-Object {
            $target = Join-Path $Destination $_.Name
            if ($_.PSIsContainer) {
              New-Item -ItemType Directory -Path $target -Force | Out-Null
              Copy-TreeWithRetry $_.FullName $target
              return
            }
            $ok = $false
            for ($i = 1; $i -le 20; $i++) {
              try {
                Copy-Item -LiteralPath $_.FullName -Destination $target -Force
                $ok = $true
                break
              } catch {
                if (Test-Path -LiteralPath $target) {
                  $bak = "$target.bak-update"
                  Remove-Item -LiteralPath $bak -Force -ErrorAction SilentlyContinue
                  try {
                    Move-Item -LiteralPath $target -Destination $bak -Force
                    Copy-Item -LiteralPath $_.FullName -Destination $target -Force
                    Remove-Item -LiteralPath $bak -Force -ErrorAction SilentlyContinue
                    $ok = $true
                    break
                  } catch {
                    Start-Sleep -Milliseconds (200 * $i)
                  }
                } else {
                  Start-Sleep -Milliseconds (200 * $i)
                }
              }
            }
            if (-not $ok) { throw ("无法覆盖文件: {0}" -f $target) }
          }
        }
        try {
          '' | Out-File $LogPath -Encoding utf8
          Write-Log "等待宿主退出 PID=$TargetPid version=$Version"
          Wait-Process -Id $TargetPid -ErrorAction SilentlyContinue
          Start-Sleep -Seconds 1
          Stop-InstallProcesses
          Start-Sleep -Seconds 2
          Stop-InstallProcesses

          if (-not (Test-Path -LiteralPath $ZipPath)) { throw ("更新包不存在: {0}" -f $ZipPath) }
          $zipLen = (Get-Item -LiteralPath $ZipPath).Length
          Write-Log ("更新包路径={0} 大小={1}" -f $ZipPath, $zipLen)
          if ($zipLen -lt 100000) {
            throw ("更新包过小({0} 字节)，可能下载不完整。请到「模块与更新」重新一键更新，或从官网安装包覆盖安装。" -f $zipLen)
          }
          Add-Type -AssemblyName System.IO.Compression.FileSystem
          try {
            $probe = [System.IO.Compression.ZipFile]::OpenRead($ZipPath)
            $entryCount = $probe.Entries.Count
            $probe.Dispose()
            Write-Log ("ZIP 校验通过，条目数={0}" -f $entryCount)
          } catch {
            throw ("更新包损坏（找不到 ZIP 中央目录）。请删除 %LocalAppData%\PrintComponent\update-packages 后重试。原始错误: {0}" -f $_.Exception.Message)
          }

          $work = Join-Path ([IO.Path]::GetDirectoryName($ZipPath)) ("host-" + $Version + "-" + [Guid]::NewGuid().ToString('N'))
          New-Item -ItemType Directory -Path $work -Force | Out-Null
          [System.IO.Compression.ZipFile]::ExtractToDirectory($ZipPath, $work)

          Write-Log "开始覆盖 $InstallDir"
          Copy-TreeWithRetry $work $InstallDir

          Remove-Item -LiteralPath $work -Recurse -Force -ErrorAction SilentlyContinue
          Get-ChildItem -LiteralPath $InstallDir -Recurse -Force -Filter *.bak-update -ErrorAction SilentlyContinue |
            Remove-Item -Force -ErrorAction SilentlyContinue
          Write-Log "更新完成，启动 $ExeName"
          Start-Process -FilePath (Join-Path $InstallDir $ExeName) -WorkingDirectory $InstallDir
        }
        catch {
          Write-Log ("更新失败: " + $_.Exception.ToString())
          Add-Type -AssemblyName PresentationFramework
          [System.Windows.MessageBox]::Show("主程序更新失败：`n$($_.Exception.Message)`n日志：$LogPath", "打印组件更新") | Out-Null
          try { Start-Process -FilePath (Join-Path $InstallDir $ExeName) -WorkingDirectory $InstallDir } catch {}
          exit 1
        }
        """;

    public event Action<string>? Progress;

    public ModularUpdateClient(UpdateOptions options, MachineIdentity identity,
        LocalModuleRegistry registry, string appDataDirectory)
    {
        _options = options;
        _identity = identity;
        _registry = registry;
        _stagingDir = Path.Combine(appDataDirectory, "update-staging");
        _packagesDir = Path.Combine(appDataDirectory, "update-packages");
        Directory.CreateDirectory(_stagingDir);
        Directory.CreateDirectory(_packagesDir);

        // The trailing slash is required so relative paths like "api/updates/manifest" resolve
        // under the whole base path instead of replacing its last segment. The 15-minute timeout
        // covers large package downloads.
        _http = new HttpClient
        {
            BaseAddress = new Uri(options.UpdateServerUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(15)
        };
    }

    public string MachineId => _identity.MachineId;
    public LocalModuleRegistry Registry => _registry;
    public UpdateOptions Options => _options;

    /// <summary>已下载宿主包，待退出后自动替换。</summary>
    public bool HasStagedHostUpdate =>
        !string.IsNullOrWhiteSpace(_stagedHostPackage) &&
        File.Exists(_stagedHostPackage);

    /// <summary>
    /// Copies fields into the existing options object rather than swapping it, so holders of
    /// Options see the new values.
    /// </summary>
    public void ApplyOptions(UpdateOptions options)
    {
        _options.UpdateServerUrl = options.UpdateServerUrl;
        _options.Channel = options.Channel;
        _options.AutoCheckOnStartup = options.AutoCheckOnStartup;
        _options.HostVersion = options.HostVersion;
        _options.FleetAdminToken = options.FleetAdminToken;

        var newBase = new Uri(options.UpdateServerUrl.TrimEnd('/') + "/");
        // A new HttpClient is built only when the base address differs, since BaseAddress cannot
        // be changed after the first request. The old one is disposed after the swap, so a request
        // already running on it may fail.
        if (_http.BaseAddress == null || !_http.BaseAddress.Equals(newBase))
        {
            var old = _http;
            _http = new HttpClient
            {
                BaseAddress = newBase,
                Timeout = TimeSpan.FromMinutes(15)
            };
            old.Dispose();
        }
    }

    /// <summary>
    /// Cancels any previous loop before starting another, so at most one loop is driven by the
    /// current token.
    /// </summary>
    public void StartHeartbeat()
    {
        _heartbeatCts?.Cancel();
        _heartbeatCts = new CancellationTokenSource();
        // Fire-and-forget; the loop swallows its own errors, so nothing observes the task.
        _ = HeartbeatLoopAsync(_heartbeatCts.Token);
    }

    public void StopHeartbeat() => _heartbeatCts?.Cancel();

    /// <summary>检查更新清单。</summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            Report($"正在连接更新服务器: {_options.UpdateServerUrl}");
            var path = $"api/updates/manifest?channel={Uri.EscapeDataString(_options.Channel)}" +
                       $"&machineId={Uri.EscapeDataString(_identity.MachineId)}";
            var manifest = await _http.GetFromJsonAsync<UpdateManifest>(path, JsonOptions, ct).ConfigureAwait(false);
            if (manifest == null)
                return new UpdateCheckResult { Message = "更新清单为空。" };

            var pending = new List<ModulePackageInfo>();
            foreach (var m in manifest.Modules)
            {
                // Entries with an unparsable version are skipped rather than failing the whole
                // check.
                if (!Version.TryParse(m.Version, out var desired)) continue;
                var current = _registry.GetVersion(m.ModuleId);
                // Only strictly newer versions are pending; an equal or older manifest version
                // never triggers a downgrade.
                if (desired > current)
                    pending.Add(m);
            }

            // A failed heartbeat is only reported, so it never turns a successful check into a
            // failure.
            await SendHeartbeatAsync(ct).ConfigureAwait(false);

            return new UpdateCheckResult
            {
                HasUpdates = pending.Count > 0,
                Manifest = manifest,
                PendingModules = pending,
                Message = pending.Count == 0
                    ? "所有模块已是最新。"
                    : $"发现 {pending.Count} 个模块可更新。"
            };
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult
            {
                HasUpdates = false,
                Message = $"检查更新失败: {ex.Message}"
            };
        }
    }

    /// <summary>下载并安装指定模块包。</summary>
    public async Task<UpdateApplyResult> ApplyAsync(IEnumerable<ModulePackageInfo> packages, CancellationToken ct = default)
    {
        var result = new UpdateApplyResult();
        var list = packages.ToList();
        if (list.Count == 0)
        {
            result.Success = true;
            result.Message = "没有需要安装的模块。";
            result.RestartRequired = false;
            return result;
        }

        // Each package is handled independently; one failure is recorded and the rest still
        // install.
        foreach (var pkg in list)
        {
            try
            {
                Report($"下载模块 {pkg.DisplayName} ({pkg.Version})...");
                var localZip = await DownloadAsync(pkg, ct).ConfigureAwait(false);

                Report($"校验 {pkg.ModuleId}...");
                // Hash is checked before the ZIP is opened, so an unmatched file is never parsed
                // or extracted.
                VerifySha256(localZip, pkg.Sha256);
                VerifyZipArchive(localZip);
                // A size of zero or less in the manifest means unknown, and the check is skipped.
                if (pkg.Size > 0)
                    VerifyFileSize(localZip, pkg.Size);

                // 宿主壳更新：先暂存，退出后由脚本替换（exe 被锁定无法覆盖）
                if (string.Equals(pkg.ModuleId, "host", StringComparison.OrdinalIgnoreCase))
                {
                    _stagedHostPackage = localZip;
                    _stagedHostInfo = pkg;
                    result.UpdatedModules.Add($"{pkg.ModuleId}@{pkg.Version}");
                    result.HostUpdateStaged = true;
                    Report($"宿主壳 {pkg.Version} 已下载，退出后自动替换并重启。");
                    continue;
                }

                // Both the module id and version go through CombineWithin, so values such as ".."
                // or absolute paths cannot place files outside the modules root.
                var moduleDir = CombineWithin(_registry.ModulesRoot, pkg.ModuleId);
                var dest = CombineWithin(moduleDir, pkg.Version);
                // An existing folder for the same version is removed first, because
                // ExtractToDirectory throws when a target file already exists.
                if (Directory.Exists(dest))
                    Directory.Delete(dest, true);
                Directory.CreateDirectory(dest);

                Report($"安装 {pkg.ModuleId} -> {dest}");
                ZipFile.ExtractToDirectory(localZip, dest);

                var currentTxt = Path.Combine(moduleDir, "current.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(currentTxt)!);
                // current.txt is written only after extraction succeeds, so it never points at a
                // half-extracted version.
                File.WriteAllText(currentTxt, pkg.Version);

                _registry.MarkInstalled(pkg, dest);
                result.UpdatedModules.Add($"{pkg.ModuleId}@{pkg.Version}");
            }
            catch (Exception ex)
            {
                result.FailedModules.Add($"{pkg.ModuleId}: {ex.Message}");
                Report($"模块 {pkg.ModuleId} 更新失败: {ex.Message}");
            }
        }

        await SendHeartbeatAsync(ct).ConfigureAwait(false);
        result.Success = result.FailedModules.Count == 0;
        // A staged host package also counts as updated, so it alone makes RestartRequired true.
        result.RestartRequired = result.UpdatedModules.Count > 0;
        result.Message = result.Success
            ? (result.HostUpdateStaged
                ? $"已下载 {result.UpdatedModules.Count} 项更新，重启后将自动更新主程序。"
                : $"已更新 {result.UpdatedModules.Count} 个模块，重启后生效。")
            : $"部分失败。成功 {result.UpdatedModules.Count}，失败 {result.FailedModules.Count}。";

        return result;
    }

    /// <summary>启动外部脚本替换 exe 后退出。</summary>
    public void LaunchStagedHostUpdater()
    {
        // The script is written fresh each time and receives this process id, so it waits for this
        // exact process to exit before overwriting the install directory.
        if (!HasStagedHostUpdate || _stagedHostInfo == null)
            throw new InvalidOperationException("没有已下载的宿主更新包。");

        var exePath = Environment.ProcessPath
            ?? throw new InvalidOperationException("无法获取当前程序路径。");
        // The trailing separator is trimmed so the argument cannot end in a backslash before the
        // closing quote; the script adds it back for its prefix match on process paths.
        var installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var exeName = Path.GetFileName(exePath);

        var scriptPath = Path.Combine(_stagingDir, "apply-host-update.ps1");
        var logPath = Path.Combine(_stagingDir, "host-update.log");
        // Written with a BOM so Windows PowerShell reads the Chinese messages as UTF-8 rather than
        // the system code page.
        File.WriteAllText(scriptPath, HostUpdaterScript, new UTF8Encoding(true));

        // 安装目录不可写时以管理员身份运行。
        var args = $"-NoProfile -ExecutionPolicy Bypass -File {QuoteArgument(scriptPath)} " +
                   $"-TargetPid {Environment.ProcessId} " +
                   $"-ZipPath {QuoteArgument(_stagedHostPackage!)} " +
                   $"-InstallDir {QuoteArgument(installDir)} " +
                   $"-ExeName {QuoteArgument(exeName)} " +
                   $"-Version {QuoteArgument(_stagedHostInfo.Version)} " +
                   $"-LogPath {QuoteArgument(logPath)}";

        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = args,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        // "runas" only works with UseShellExecute, which is set above; the window is made visible
        // so the elevation prompt and any failure box can be seen.
        if (!CanWriteDirectory(installDir))
        {
            psi.Verb = "runas";
            psi.WindowStyle = ProcessWindowStyle.Normal;
        }

        if (Process.Start(psi) == null)
            throw new InvalidOperationException("无法启动宿主更新器");
    }

    /// <summary>
    /// The machine's module list is read from the registry at call time, so it reflects installs
    /// made just before.
    /// </summary>
    public async Task SendHeartbeatAsync(CancellationToken ct = default)
    {
        var state = _registry.State;
        var hb = new MachineHeartbeat
        {
            MachineId = _identity.MachineId,
            MachineName = _identity.MachineName,
            HostVersion = _options.HostVersion,
            Channel = _options.Channel,
            IpAddress = GetLocalIp(),
            Timestamp = DateTime.UtcNow,
            Modules = state.Modules.Select(m => new ModuleVersionReport
            {
                ModuleId = m.ModuleId,
                Version = m.Version
            }).ToList()
        };

        try
        {
            using var response = await _http.PostAsJsonAsync("api/machines/heartbeat", hb, JsonOptions, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            Report($"心跳上报失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike the heartbeat, errors here propagate to the caller; a null body becomes an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<MachineStatus>> GetFleetAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/machines");
        if (!string.IsNullOrWhiteSpace(_options.FleetAdminToken))
            request.Headers.Add("X-Fleet-Token", _options.FleetAdminToken);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<MachineStatus>>(JsonOptions, ct).ConfigureAwait(false)
               ?? new List<MachineStatus>();
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await SendHeartbeatAsync(ct).ConfigureAwait(false); } catch { }
            // Cancellation during the delay ends the loop; any other exception is not caught here.
            try { await Task.Delay(_options.HeartbeatInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>下载固定文件名；若旧文件无法删除，则改用新文件名。</summary>
    private async Task<string> DownloadAsync(ModulePackageInfo pkg, CancellationToken ct)
    {
        // A leading slash is removed so the URL resolves relative to the base address instead of
        // the host root.
        var path = pkg.Url.StartsWith('/') ? pkg.Url.TrimStart('/') : pkg.Url;
        var fileName = string.IsNullOrWhiteSpace(pkg.FileName)
            ? $"{pkg.ModuleId}-{pkg.Version}.zip"
            : pkg.FileName;
        // A server-supplied file name is still confined to the packages directory.
        var target = CombineWithin(_packagesDir, fileName);

        if (File.Exists(target))
        {
            try
            {
                File.Delete(target);
            }
            catch
            {
                var baseName = Path.GetFileNameWithoutExtension(fileName);
                var ext = Path.GetExtension(fileName);
                // If the old file is locked, a unique name is used so the download can proceed;
                // the locked file is left behind.
                target = Path.Combine(_packagesDir, $"{baseName}-{Guid.NewGuid():N}{ext}");
            }
        }

        using var response = await _http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var headerLen = response.Content.Headers.ContentLength;
        await using var remote = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using (var local = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None,
                         bufferSize: 81920, useAsync: true))
        {
            await remote.CopyToAsync(local, ct).ConfigureAwait(false);
            await local.FlushAsync(ct).ConfigureAwait(false);
        }

        var actual = new FileInfo(target).Length;
        // Anything under 64 bytes is treated as an empty download, before the length checks give a
        // less specific message.
        if (actual < 64)
        {
            try { File.Delete(target); } catch { }
            throw new InvalidOperationException("更新包下载为空，请检查网络后重试。");
        }

        if (headerLen is > 0)
        {
            var expectedLen = headerLen.Value;
            if (actual != expectedLen)
            {
                try { File.Delete(target); } catch { }
                throw new InvalidOperationException(
                    $"更新包下载不完整：HTTP 声明 {expectedLen} 字节，实际 {actual} 字节。请重试一键更新。");
            }
        }

        if (pkg.Size > 0 && actual != pkg.Size)
        {
            try { File.Delete(target); } catch { }
            throw new InvalidOperationException(
                $"更新包大小不符：清单 {pkg.Size} 字节，实际 {actual} 字节。请重试。");
        }

        await using var head = File.OpenRead(target);
        var magic = new byte[4];
        var magicRead = head.Read(magic, 0, magic.Length);
        // A body beginning with "<!" or "<h" is taken as an HTML page, for example an error page
        // served with status 200.
        if (magicRead >= 2 && magic[0] == (byte)'<' &&
            (magic[1] == (byte)'!' || magic[1] == (byte)'h' || magic[1] == (byte)'H'))
        {
            try { File.Delete(target); } catch { }
            throw new InvalidOperationException("下载到的不是更新包（疑似网页错误页）。请检查更新服务器地址。");
        }

        // Every ZIP file begins with the bytes "PK".
        if (magicRead < 2 || magic[0] != 0x50 || magic[1] != 0x4B)
        {
            try { File.Delete(target); } catch { }
            throw new InvalidOperationException("下载到的不是 ZIP 更新包，请重试。");
        }

        return target;
    }

    internal static void VerifySha256(string filePath, string expected)
    {
        if (string.IsNullOrWhiteSpace(expected))
            throw new InvalidOperationException("更新包缺少 SHA256，已拒绝安装。");

        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        var actual = Convert.ToHexString(hash).ToLowerInvariant();
        // Accepts hyphen-separated hex such as BitConverter output, in any case.
        var normalized = expected.Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();
        if (!string.Equals(actual, normalized, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"SHA256 校验失败: 期望 {normalized}, 实际 {actual}");
    }

    internal static void VerifyFileSize(string filePath, long expected)
    {
        var actual = new FileInfo(filePath).Length;
        if (actual != expected)
            throw new InvalidOperationException($"更新包大小不符: 期望 {expected}，实际 {actual}");
    }

    /// <summary>校验是否为完整 ZIP。</summary>
    internal static void VerifyZipArchive(string filePath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(filePath);
            // An archive with no entries is rejected as well, and rethrown with the same message
            // as an unreadable one.
            if (archive.Entries.Count == 0)
                throw new InvalidDataException("ZIP 内无文件");
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "更新包损坏或不完整（ZIP 无法打开）。请删除「update-packages」后重试一键更新。\n" +
                ex.Message, ex);
        }
    }

    /// <summary>
    /// Throws when relative resolves outside baseDirectory or to the directory itself, for example
    /// "..\x", an absolute path, or an empty string. The returned path keeps the caller's form,
    /// relative or absolute, not the resolved one.
    /// </summary>
    private static string CombineWithin(string baseDirectory, string relative)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var combined = Path.Combine(baseDirectory ?? string.Empty, relative ?? string.Empty);
        var full = Path.GetFullPath(Path.Combine(root, relative ?? string.Empty));
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || full.Length <= prefix.Length)
            throw new InvalidOperationException($"更新包路径无效: {relative}");
        return combined;
    }

    /// <summary>
    /// Probes by actually writing a file, since ACLs and folder virtualization make attribute
    /// checks unreliable.
    /// </summary>
    private static bool CanWriteDirectory(string directory)
    {
        var probe = Path.Combine(directory, $".update-write-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch
        {
            try { File.Delete(probe); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Quotes for the Windows command-line parser: backslashes are doubled only before a quote or
    /// at the end. For example, C:\a\ becomes "C:\a\\" and a"b becomes "a\"b".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        var sb = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in value ?? string.Empty)
        {
            if (c == '\\') { backslashes++; continue; }
            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            sb.Append(c);
        }
        sb.Append('\\', backslashes * 2);
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Falls back to the loopback address when no IPv4 address is found or DNS lookup fails.
    /// </summary>
    private static string GetLocalIp()
    {
        try
        {
            var entry = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            return entry.AddressList
                       .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                       ?.ToString() ?? "127.0.0.1";
        }
        catch
        {
            return "127.0.0.1";
        }
    }

    private void Report(string msg) => Progress?.Invoke(msg);

    public void Dispose()
    {
        _heartbeatCts?.Cancel();
        _heartbeatCts?.Dispose();
        _http.Dispose();
    }
}
