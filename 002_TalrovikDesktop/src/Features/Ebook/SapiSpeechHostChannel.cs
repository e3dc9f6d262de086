/*
 * Chooses a speech host channel: on Windows, an in-process channel if TryCreate returns one;
 * otherwise a channel that runs the embedded PowerShell script as a long-lived child process. The
 * process channel speaks a line protocol over stdin and stdout. It starts the script lazily on the
 * first Send and starts a new one after the old process exits. It raises LineReceived for each
 * stdout line and ChannelClosed when the current process exits. One lock guards the process
 * reference and the disposed flag, so Send, Dispose and the exit handler agree on which process is
 * current.
 */
using System.Diagnostics;
using System.Text;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>SAPI 宿主通道工厂。</summary>
public static class SapiSpeechHostChannel
{
    /// <summary>桌面版 SAPI 语音分类键。</summary>
    public const string DesktopVoiceCategory = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech\Voices";

    /// <summary>OneCore SAPI 语音分类键。</summary>
    public const string OneCoreVoiceCategory = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech_OneCore\Voices";

    /// <summary>
    /// 创建 SAPI 宿主通道。Windows 上优先用进程内 COM 通道；
    /// 非 Windows 或进程内通道不可用时回退 powershell 驻留宿主进程。
    /// </summary>
    public static ISapiHostChannel Create() =>
        (OperatingSystem.IsWindows() ? (ISapiHostChannel?)InProcSapiHostChannel.TryCreate() : null)
        ?? new ProcessHostChannel();

    // ── 回退方案：powershell 驻留宿主，仅当 InProcSapiHostChannel 不可用时启用 ──
    #region powershell 驻留宿主回退（原方案）

    /// <summary>powershell 驻留宿主脚本（枚举桌面版 + OneCore 语音，stdin/stdout 行协议）。</summary>
    /// <remarks>
    /// 命令 VOICES/SPEAK/PAUSE/RESUME/STOP/EXIT，行首回 VOICE/VOICES-END/PROGRESS/DONE。
    /// DONE 的第二个字段为 1 表示朗读已开始并结束，为 0 表示未开始或朗读失败。
    /// </remarks>
    public const string HostScript = """
[Console]::OutputEncoding = [System.Text.Encoding]::UTF8
$v = New-Object -ComObject SAPI.SpVoice
$tokens = @{}
$order = @()
foreach ($cid in @("HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech\Voices", "HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech_OneCore\Voices")) {
  try {
    $c = New-Object -ComObject SAPI.SpObjectTokenCategory
    $c.SetID($cid, $false)
    $e = $c.EnumerateTokens()
    for ($i = 0; $i -lt $e.Count; $i++) {
      $t = $e.Item($i)
      $seg = $t.Id.Substring($t.Id.LastIndexOf('\') + 1)
      if (-not $tokens.ContainsKey($seg)) { $tokens[$seg] = $t; $order += $seg }
    }
  } catch { }
}
$fallbackSeg = $null
if ($order.Count -gt 0) {
  $fallbackSeg = $order[0]
  try { $d = $v.Voice.Id; $ds = $d.Substring($d.LastIndexOf('\') + 1); if ($tokens.ContainsKey($ds)) { $fallbackSeg = $ds } } catch { }
  try { $v.Voice = $tokens[$fallbackSeg] } catch { }
}
$stdin = New-Object System.IO.StreamReader([Console]::OpenStandardInput(), [System.Text.Encoding]::UTF8)
$readTask = $stdin.ReadLineAsync()
$cur = $null
$running = $true
while ($running) {
  $got = $false
  try { $got = $readTask.Wait(50) } catch { $running = $false; break }
  if ($got) {
    $line = $readTask.Result
    if ($null -eq $line) { $running = $false }
    else {
      $parts = $line.Split("`t"); $head = $parts[0].Split(" "); $cmd = $head[0]
      switch ($cmd) {
        "VOICES" {
          foreach ($seg in $order) { $t = $tokens[$seg]
            $nm = $seg; try { $nm = $t.GetAttribute("Name") } catch { }
            $cn = ""; try { $cn = (New-Object System.Globalization.CultureInfo([Convert]::ToInt32((($t.GetAttribute("Language")) -split ";")[0], 16))).Name } catch { }
            [Console]::Out.WriteLine("VOICE $seg`t$nm`t$cn") }
          [Console]::Out.WriteLine("VOICES-END"); [Console]::Out.Flush()
        }
        "SPEAK" {
          try { $v.Speak([string]::Empty, 3) | Out-Null } catch { }
          try { $v.Resume() } catch { }
          try { $v.Rate = [int]$parts[1] } catch { }
          $pick = $parts[2]
          if (-not $tokens.ContainsKey($pick)) { $pick = $fallbackSeg }
          if ($null -ne $pick) { try { $v.Voice = $tokens[$pick] } catch { } }
          $text = [System.Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($parts[3]))
          $seq = [int]$head[1]
          $sn = -1
          try { $sn = $v.Speak($text, 17) } catch { $sn = -1 }
          if ($sn -lt 0) { [Console]::Out.WriteLine("DONE $seq`t0"); [Console]::Out.Flush(); $cur = $null }
          else { $cur = @{ Seq = $seq; Stream = $sn; Len = $text.Length; Started = $false } }
        }
        "PAUSE" { try { $v.Pause() } catch { } }
        "RESUME" { try { $v.Resume() } catch { } }
        "STOP" { try { $v.Speak([string]::Empty, 3) | Out-Null } catch { }; $cur = $null }
        "EXIT" { $running = $false }
      }
      if ($running) { $readTask = $stdin.ReadLineAsync() }
    }
  }
  if ($null -ne $cur) {
    $st = $null
    try { $st = $v.Status } catch { }
    if (-not $cur.Started -and $null -ne $st -and ($st.RunningState -eq 2 -or $st.CurrentStreamNumber -eq $cur.Stream)) {
      $cur.Started = $true
      [Console]::Out.WriteLine("PROGRESS $($cur.Seq)`t0`t$($cur.Len)"); [Console]::Out.Flush()
    }
    $done = $true
    try { $done = $v.WaitUntilDone(0) } catch { $done = $true }
    if ($done) {
      $ok = if ($cur.Started) { 1 } else { 0 }
      [Console]::Out.WriteLine("DONE $($cur.Seq)`t$ok"); [Console]::Out.Flush()
      $cur = $null
    }
  }
}
""";

    /// <summary>
    /// powershell 桥接进程驻留版通道（InProcSapiHostChannel 不可用时的回退）。
    /// <see cref="HostScript"/> 是一段 PowerShell SAPI-COM 驻留宿主脚本。
    /// 父进程 stdin 写命令（VOICES/SPEAK/PAUSE/RESUME/STOP/EXIT），宿主 stdout 回 VOICE/VOICES-END/PROGRESS/DONE。
    /// </summary>
    private sealed class ProcessHostChannel : ISapiHostChannel
    {
        /// <summary>
        /// Guards _process and _disposed against races between callers of Send and Dispose and the
        /// Exited callback.
        /// </summary>
        private readonly Lock _gate = new();
        /// <summary>
        /// Current host process: null before the first Send, after that process exits, and after
        /// Dispose.
        /// </summary>
        private Process? _process;
        /// <summary>
        /// Once true it stays true; Send then returns false and OnExited raises nothing.
        /// </summary>
        private bool _disposed;

        /// <inheritdoc/>
        public event EventHandler<string>? LineReceived;

        /// <inheritdoc/>
        public event EventHandler? ChannelClosed;

        /// <inheritdoc/>
        public bool Send(string commandLine)
        {
            ArgumentNullException.ThrowIfNull(commandLine);
            Process process;
            var starting = false;
            // The process is chosen or started under the lock, so two concurrent senders cannot
            // both start a host. The writes below happen outside the lock.
            using (_gate.EnterScope())
            {
                if (_disposed) { return false; }
                // A host that has exited is replaced here, so a dead script is restarted by the
                // next command rather than failing it.
                if (_process is null || _process.HasExited)
                {
                    var fresh = StartLocked();
                    if (fresh is null) { return false; }
                    process = fresh;
                    starting = true;
                }
                else
                {
                    process = _process;
                }
            }
            try
            {
                // A freshly started host is asked for VOICES first, so listeners get the voice
                // list before the reply to the real command. A VOICES command itself is sent only
                // once.
                if (starting && !string.Equals(commandLine, "VOICES", StringComparison.Ordinal))
                {
                    process.StandardInput.WriteLine("VOICES");
                }
                process.StandardInput.WriteLine(commandLine);
                // Flushed right away because the script reads line by line and acts on each
                // command as it arrives.
                process.StandardInput.Flush();
                return true;
            }
            catch (Exception)
            {
                // Write failures, such as a pipe to a host that has just exited, are reported as
                // false instead of thrown.
                return false;
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            Process? process;
            // Setting the flag and clearing the reference under the lock means a later OnExited
            // returns without raising ChannelClosed, and a racing Send returns false.
            using (_gate.EnterScope())
            {
                if (_disposed) { return; }
                _disposed = true;
                process = _process;
                _process = null;
            }
            if (process is null) { return; }
            // Handlers are detached before the kill, so ending the process produces no further
            // LineReceived or ChannelClosed events.
            process.Exited -= OnExited;
            process.OutputDataReceived -= OnOutputDataReceived;
            try
            {
                // entireProcessTree: true also ends any processes the host started. HasExited is
                // checked first because the host may already have exited.
                if (!process.HasExited) { process.Kill(entireProcessTree: true); }
            }
            catch (Exception)
            {
                // 退出过程中的异常无需传播
            }
            process.Dispose();
        }

        /// <summary>
        /// Called only from Send while _gate is held. It rewrites the script to a fixed temp path
        /// on every start, launches powershell on that file, and stores the process in _process. It
        /// returns null if writing the file or starting the process fails.
        /// </summary>
        private Process? StartLocked()
        {
            string scriptPath;
            try
            {
                scriptPath = Path.Combine(Path.GetTempPath(), "talrovik-tts-host.ps1");
                // The UTF-8 byte order mark makes Windows PowerShell read the file as UTF-8 rather
                // than the system code page.
                File.WriteAllText(scriptPath, HostScript, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            }
            catch (Exception)
            {
                return null;
            }
            // Both pipes use UTF-8 to match the script, which reads stdin and writes stdout as
            // UTF-8.
            var startInfo = new ProcessStartInfo("powershell")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                StandardOutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
            };
            // -NoProfile skips the user's profile scripts, -ExecutionPolicy Bypass lets the
            // unsigned temp script run, and -File executes it.
            startInfo.ArgumentList.Add("-NoProfile");
            startInfo.ArgumentList.Add("-NonInteractive");
            startInfo.ArgumentList.Add("-ExecutionPolicy");
            startInfo.ArgumentList.Add("Bypass");
            startInfo.ArgumentList.Add("-File");
            startInfo.ArgumentList.Add(scriptPath);
            try
            {
                var process = Process.Start(startInfo);
                if (process is null) { return null; }
                // Without this flag, Exited would never fire and ChannelClosed would never be
                // raised.
                process.EnableRaisingEvents = true;
                process.OutputDataReceived += OnOutputDataReceived;
                process.Exited += OnExited;
                process.BeginOutputReadLine();
                // Stderr has no handler; it is read only to keep the pipe drained so the host
                // cannot block on a full buffer.
                process.BeginErrorReadLine();
                _process = process;
                return process;
            }
            catch (Exception)
            {
                // Clears any reference to a process that exited before this start attempt.
                _process = null;
                return null;
            }
        }

        /// <summary>
        /// Called on a background thread for each stdout line. A line such as "DONE 3\t1" is
        /// forwarded unparsed, and the null that marks end of stream is dropped.
        /// </summary>
        private void OnOutputDataReceived(object? sender, DataReceivedEventArgs e)
        {
            if (e.Data is { } line)
            {
                LineReceived?.Invoke(this, line);
            }
        }

        private void OnExited(object? sender, EventArgs e)
        {
            using (_gate.EnterScope())
            {
                // An exit from a process that was already replaced, or one that arrives after
                // Dispose, is ignored. This stops a stale exit from clearing the newer host or
                // reporting a close.
                if (_disposed || !ReferenceEquals(sender, _process)) { return; }
                _process = null;
            }
            // Raised after the lock is released, so handler code does not run while _gate is held.
            ChannelClosed?.Invoke(this, EventArgs.Empty);
        }
    }
    #endregion
}
