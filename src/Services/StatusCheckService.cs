/*
 * Runs four readiness checks and returns them as named results, each with a display label and a
 * health flag. CheckAsync awaits the runtime probe, then checks for SteamCMD and the server files,
 * and derives the UDP entry from two caller-supplied flags. Nothing is cached, so every call
 * checks again.
 */
using System.Diagnostics;
using System.IO;

namespace DralaTra.Services;

public sealed record StatusCheckResult(string Name, string DisplayState, bool IsHealthy);

public sealed class StatusCheckService
{
    public async Task<IReadOnlyList<StatusCheckResult>> CheckAsync(string installPath, int port, bool firewallRequested, bool serverRunning)
    {
        var dotnetOk = await HasDotNet8Async();
        var steamCmdOk = HasSteamCmd(installPath);
        var serverFilesOk = !string.IsNullOrWhiteSpace(SteamCmdService.FindPalServerExe(installPath));
        // The port itself is never probed, and this flag reflects only the two booleans passed in.
        var firewallOk = firewallRequested || serverRunning;
        return new List<StatusCheckResult>
        {
            new(".NET 8 Runtime", dotnetOk ? "설치됨" : "확인 필요", dotnetOk),
            new("SteamCMD", steamCmdOk ? "정상" : "없음", steamCmdOk),
            new("Server Files", serverFilesOk ? "정상" : "없음", serverFilesOk),
            new($"UDP {port}", firewallOk ? "열림" : "대기", firewallOk)
        };
    }

    private static async Task<bool> HasDotNet8Async()
    {
        try
        {
            var psi = new ProcessStartInfo("dotnet", "--list-runtimes") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using var process = Process.Start(psi);
            if (process == null)
            {
                return false;
            }

            // Output is read to the end before waiting for exit, so a full output pipe cannot
            // stall the child process.
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            // Any 8.x runtime line matches, and if dotnet cannot start, the catch returns false.
            return output.Contains("Microsoft.NETCore.App 8", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool HasSteamCmd(string installPath)
    {
        var localPath = System.IO.Path.Combine(installPath, "steamcmd.exe");
        if (File.Exists(localPath)) return true;

        var pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Empty PATH segments are dropped, and the search stops at the first directory that holds
        // steamcmd.exe.
        foreach (var dir in pathValue.Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            if (File.Exists(System.IO.Path.Combine(dir, "steamcmd.exe")))
            {
                return true;
            }
        }

        return false;
    }
}
