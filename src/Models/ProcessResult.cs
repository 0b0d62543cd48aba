/*
 * Captured process output; success means exit code zero and nothing else.
 */
namespace DralaTra.Models;

public sealed record ProcessResult(
    int ExitCode,
    string Output,
    string Error)
{
    public bool IsSuccess => ExitCode == 0;
}
