using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// Reads aloud through the system's speech command: <c>say</c> on macOS, <c>espeak-ng</c> (or <c>espeak</c>)
/// elsewhere. Without such a command the launcher starts nothing and returns null.
/// </summary>
public static class SystemSpeechJobLaunchers
{
    public static SpeechJobLauncher Create() => utterance =>
    {
        var command = Command();
        if (command is null) return null!;
        // For example, 175.4 becomes "175", and 40 becomes "80".
        var wpm = Math.Clamp((int)Math.Round(utterance.LegacyWordsPerMinute), 80, 500).ToString(CultureInfo.InvariantCulture);
        var start = new ProcessStartInfo(command) { RedirectStandardInput = true, UseShellExecute = false };
        start.ArgumentList.Add(OperatingSystem.IsMacOS() ? "-r" : "-s");
        start.ArgumentList.Add(wpm);
        // Without a chosen voice, espeak gets the utterance language as its voice, while say keeps
        // its default.
        var voice = utterance.Voice?.Identifier ?? (OperatingSystem.IsMacOS() ? null : utterance.Language);
        if (!string.IsNullOrEmpty(voice)) { start.ArgumentList.Add("-v"); start.ArgumentList.Add(voice); }
        if (!OperatingSystem.IsMacOS()) start.ArgumentList.Add("--stdin");
        try
        {
            var process = Process.Start(start);
            if (process is null) return null!;
            var job = new ProcessSpeechJob(process);
            // The text goes through standard input, not an argument. Closing it ends the input so
            // the command can finish.
            process.StandardInput.Write(utterance.Text);
            process.StandardInput.Close();
            return job;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
        {
            // A failed start, or a broken pipe while writing, returns null just like a missing
            // command.
            return null!;
        }
    };

    /// <summary>The voices the speech command offers (<c>say -v ?</c> / <c>espeak-ng --voices</c>); empty without one.</summary>
    public static IReadOnlyList<EbookSpeechVoice> ListSayVoices()
    {
        if (Command() is not { } command) return [];
        var start = new ProcessStartInfo(command) { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(OperatingSystem.IsMacOS() ? "-v" : "--voices");
        if (OperatingSystem.IsMacOS()) start.ArgumentList.Add("?");
        using var process = Process.Start(start);
        if (process is null) return [];
        var voices = new List<EbookSpeechVoice>();
        while (process.StandardOutput.ReadLine() is { } line)
        {
            // The espeak header row fails the number test below and is skipped.
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (OperatingSystem.IsMacOS())
            {
                // "Tingting             zh_CN    # 你好…"
                var lang = parts.FirstOrDefault(p => p.Contains('_') && !p.StartsWith('#'));
                // The name is everything before the language column, so names with spaces stay
                // whole. Lines without an underscore column add nothing.
                var name = lang == null ? "" : line[..line.IndexOf(lang, StringComparison.Ordinal)].Trim();
                if (name.Length > 0) voices.Add(new EbookSpeechVoice(name, name, lang!.Replace('_', '-')));
            }
            // " 5  cmn             --/M      Chinese_(Mandarin) sit/cmn  (zh-cmn 5)(zh 5)": the voice is its file
            // ("cmn"; both Cantonese voices list the language "yue"), the language the first of the listed ones
            // ("zh-cmn"), else the second column.
            else if (parts.Length >= 4 && int.TryParse(parts[0], out _))
            {
                var lang = parts.Length > 5 && parts[5].StartsWith('(') ? parts[5][1..] : parts[1];
                // "sit/cmn" gives "cmn". With no slash, the whole column is kept.
                var id = parts.Length > 4 ? parts[4][(parts[4].LastIndexOf('/') + 1)..] : parts[1];
                voices.Add(new EbookSpeechVoice(id, parts[3].Replace('_', ' '), lang));
            }
        }
        // Output is read to the end before waiting, so a full pipe cannot block the command.
        process.WaitForExit();
        return voices;
    }

    private static string? Command()
    {
        var names = OperatingSystem.IsMacOS() ? ["say"] : new[] { "espeak-ng", "espeak" };
        // Directories are tried in PATH order, so espeak in an earlier directory wins over
        // espeak-ng in a later one.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var name in names)
                if (File.Exists(Path.Combine(dir, name))) return Path.Combine(dir, name);
        return null;
    }

    /// <summary>One running speech process: pause and resume by SIGSTOP/SIGCONT, stop by kill.</summary>
    private sealed class ProcessSpeechJob : ISpeechJob
    {
        private readonly Process _process;
        private int _finished;

        public ProcessSpeechJob(Process process)
        {
            _process = process;
            _process.EnableRaisingEvents = true;
            _process.Exited += (_, _) => Finish(_process.ExitCode == 0);
        }

        public event EventHandler<bool>? Finished;

        public void Suspend() => Signal(19);

        public void ResumeSpeaking() => Signal(18);

        public void Terminate()
        {
            // Kill throws once the process has exited. Finished then reports false unless Exited
            // came first.
            try { _process.Kill(); } catch (InvalidOperationException) { }
            Finish(false);
        }

        private void Signal(int signal)
        {
            // Linux numbers SIGSTOP 19 and SIGCONT 18, while macOS uses 17 and 19, hence the
            // mapping. Nothing is sent on Windows or after the process exits.
            if (!OperatingSystem.IsWindows() && !_process.HasExited) _ = kill(_process.Id, OperatingSystem.IsMacOS() ? (signal == 19 ? 17 : 19) : signal);
        }

        private void Finish(bool ok)
        {
            // Exited and Terminate can both get here, possibly on different threads. The exchange
            // lets only the first raise Finished.
            if (Interlocked.Exchange(ref _finished, 1) == 0) Finished?.Invoke(this, ok);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);
    }
}
