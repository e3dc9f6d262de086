/*
 * Carries an external command's exit code and output; zero succeeds.
 */
namespace Talrovik.Desktop.Platform.Association;

/// <summary>外部指令的執行結果。</summary>
public readonly record struct ExternalCommandResult(int ExitCode, string StandardOutput)
{
	public bool Succeeded => ExitCode == 0;
}
