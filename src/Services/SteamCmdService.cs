/*
 * Runs SteamCMD to install and update the dedicated server, to read the latest public build id
 * for the update check, and to download Workshop items with a Steam account. Every call starts
 * steamcmd with redirected output, reports each line to the caller's progress and returns the
 * captured output. steamcmd.exe is taken from the install folder, else from PATH.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DralaTra.Models;

namespace DralaTra.Services;

public sealed partial class SteamCmdService
{
    /// <summary>
    /// The same id drives the install arguments, the appmanifest file name read by
    /// CheckForUpdateAsync and the app_info_print call, so all three always refer to one app.
    /// </summary>
    private const string DedicatedServerAppId = "2394010";
    private const string PalworldWorkshopAppId = "1623730";

    private readonly AppSettings _settings;

    public SteamCmdService(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Takes the first quoted "buildid" and its digits anywhere in the text; on the local
    /// appmanifest a line such as "buildid" "12345" yields id 12345.
    /// </summary>
    [GeneratedRegex("\"buildid\"\\s+\"(?<id>\\d+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex BuildIdRegex();

    /// <summary>
    /// Only a buildid inside the "public" block under "branches" counts; the lazy [^}]*? stops at
    /// the first closing brace, so a buildid from another branch after it cannot match.
    /// </summary>
    [GeneratedRegex("\"branches\"\\s*\\{\\s*\"public\"\\s*\\{[^}]*?\"buildid\"\\s+\"(?<id>\\d+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex PublicBuildIdRegex();

    /// <summary>
    /// Full path of the first layout that holds PalServer.exe, or an empty string.
    /// </summary>
    public static string FindPalServerExe(string installPath)
    {
        if (string.IsNullOrWhiteSpace(installPath))
        {
            return string.Empty;
        }

        // Layouts are tried in this order and the first existing file wins; GetFullPath turns a
        // relative install path into an absolute one.
        return new[]
            {
                Path.Combine(installPath, "PalServer", "PalServer.exe"),
                Path.Combine(installPath, "PalServer.exe"),
                Path.Combine(installPath, "steamapps", "common", "PalServer", "PalServer.exe")
            }
            .Where(File.Exists)
            .Select(Path.GetFullPath)
            .FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// The folder of the installed PalServer.exe, else where an install will put it.
    /// </summary>
    internal static string GetServerFolderPath(string installPath)
    {
        var exe = FindPalServerExe(installPath);
        // The fallback is the same folder InstallOrUpdateServerAsync passes to force_install_dir,
        // so before any install the manifest path still points where the install will write it.
        return string.IsNullOrEmpty(exe) ? Path.Combine(installPath, "PalServer") : Path.GetDirectoryName(exe)!;
    }

    public Task<ProcessResult> InstallOrUpdateServerAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // The install folder is set before login, as SteamCMD expects; "validate" makes app_update
        // check the existing files.
        return RunAsync(
            ["+force_install_dir", Path.Combine(_settings.ServerInstallPath, "PalServer"), "+login", "anonymous", "+app_update", DedicatedServerAppId, "validate", "+quit"],
            progress,
            cancellationToken);
    }

    /// <summary>
    /// Compares the installed build id with the public branch's. An unknown latest build means no
    /// update is required, unless nothing is installed at all.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        var manifestPath = Path.Combine(GetServerFolderPath(_settings.ServerInstallPath), "steamapps", $"appmanifest_{DedicatedServerAppId}.acf");
        // A missing manifest or one without a buildid leaves the local id empty.
        var localMatch = File.Exists(manifestPath) ? BuildIdRegex().Match(await File.ReadAllTextAsync(manifestPath, cancellationToken)) : Match.Empty;
        var localBuildId = localMatch.Success ? localMatch.Groups["id"].Value : string.Empty;

        // The exit code is not checked here: a failed run just yields no match below and an empty
        // latest id.
        var result = await RunAsync(["+login", "anonymous", "+app_info_update", "1", "+app_info_print", DedicatedServerAppId, "+quit"], null, cancellationToken);
        var latestMatch = PublicBuildIdRegex().Match(result.Output);
        var latestBuildId = latestMatch.Success ? latestMatch.Groups["id"].Value : string.Empty;

        var isInstalled = !string.IsNullOrEmpty(FindPalServerExe(_settings.ServerInstallPath));
        // Not installed means an update is always required; otherwise, for example, local 100 and
        // latest 105 give true, and an empty latest id gives false.
        var isUpdateRequired = !isInstalled || (latestBuildId.Length > 0 && latestBuildId != localBuildId);
        return new UpdateCheckResult(isUpdateRequired, localBuildId, latestBuildId);
    }

    public async Task<SteamWorkshopDownloadResult> DownloadPalworldWorkshopItemAsync(
        string workshopId,
        SteamWorkshopCredentials credentials,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        List<string> arguments = ["+login", credentials.UserName, credentials.Password];
        // A blank Guard code is left out, so login gets only the account name and password.
        if (!string.IsNullOrWhiteSpace(credentials.GuardCode))
        {
            arguments.Add(credentials.GuardCode);
        }

        arguments.AddRange(["+workshop_download_item", PalworldWorkshopAppId, workshopId, "validate", "+quit"]);
        var result = await RunAsync(arguments, progress, cancellationToken);

        // Items land under steamapps/workshop/content beside the steamcmd.exe that FindSteamCmd
        // picks, the same file RunAsync ran.
        var workshopRoot = Path.Combine(Path.GetDirectoryName(FindSteamCmd())!, "steamapps", "workshop", "content", PalworldWorkshopAppId);
        var itemPath = Path.Combine(workshopRoot, workshopId);
        // Standard output and error are joined so the failure text below can search both.
        var output = result.Output + result.Error;
        // An item folder that exists but is empty still counts as a failed download.
        if (result.IsSuccess && Directory.Exists(itemPath) && Directory.EnumerateFileSystemEntries(itemPath).Any())
        {
            return new SteamWorkshopDownloadResult
            {
                IsSuccess = true,
                WorkshopId = workshopId,
                WorkshopRootPath = workshopRoot,
                ItemPath = itemPath,
                Output = output
            };
        }

        return new SteamWorkshopDownloadResult { WorkshopId = workshopId, Output = output, ErrorText = DescribeDownloadFailure(output) };
    }

    /// <summary>
    /// Picks the user-facing reason from SteamCMD's own output; Steam Guard is checked first,
    /// because a Guard failure also mentions the login.
    /// </summary>
    private static string DescribeDownloadFailure(string output)
    {
        bool Mentions(params string[] words) => words.Any(word => output.Contains(word, StringComparison.OrdinalIgnoreCase));

        // Guard is tested first because a Guard failure also contains login wording that the next
        // check would otherwise claim.
        if (Mentions("Steam Guard", "Two-factor", "Auth Code", "Account Logon Denied"))
        {
            return "Steam Guard 코드가 필요하거나 올바르지 않습니다. 코드를 확인한 후 다시 시도해주세요.";
        }

        if (Mentions("Invalid Password", "Login Failure", "FAILED login"))
        {
            return "Steam 계정 또는 비밀번호가 올바르지 않습니다.";
        }

        if (Mentions("File Not Found", "ERROR! Download item"))
        {
            return "Workshop 항목을 찾을 수 없거나 다운로드하지 못했습니다. Workshop ID와 구독 상태를 확인해주세요.";
        }

        // Without a known phrase the last non-empty trimmed line is shown; output "a\nb\n" gives
        // "b", and empty output gives the generic message.
        var lastLine = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        return string.IsNullOrWhiteSpace(lastLine) ? "SteamCMD 다운로드에 실패했습니다." : lastLine;
    }

    private string FindSteamCmd()
    {
        var localPath = Path.Combine(_settings.ServerInstallPath, "steamcmd.exe");
        if (File.Exists(localPath))
        {
            return Path.GetFullPath(localPath);
        }

        var pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Each PATH folder is tried in order; when none has steamcmd.exe the exception leaves
        // RunAsync before any process starts, which CheckForUpdatesAsync records and rethrows.
        return pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                   .Select(folder => Path.Combine(folder, "steamcmd.exe"))
                   .FirstOrDefault(File.Exists)
               ?? throw new InvalidOperationException("SteamCMD를 찾을 수 없습니다. 설치 폴더에 steamcmd.exe를 두거나 PATH에 추가해주세요.");
    }

    private async Task<ProcessResult> RunAsync(IEnumerable<string> arguments, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // UseShellExecute must be false for the streams to be redirected.
        var startInfo = new ProcessStartInfo(FindSteamCmd())
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            // ArgumentList passes each item as one argument, so paths with spaces need no manual
            // quoting.
            startInfo.ArgumentList.Add(argument);
        }

        var output = new StringBuilder();
        var error = new StringBuilder();
        using var process = new Process { StartInfo = startInfo };
        // Handlers are attached before Start so no early line is lost; they run on pool threads,
        // which is why Collect locks each builder.
        process.OutputDataReceived += (_, e) => Collect(output, e.Data);
        process.ErrorDataReceived += (_, e) => Collect(error, e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            // Returns once the process has exited and its redirected output has been read to the end.
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed before the cancellation is rethrown, and anything
            // collected so far is dropped.
            process.Kill(entireProcessTree: true);
            throw;
        }

        return new ProcessResult(process.ExitCode, output.ToString(), error.ToString());

        void Collect(StringBuilder target, string? line)
        {
            if (line is null)
            {
                // A null line marks the end of that stream and is neither stored nor reported.
                return;
            }

            lock (target)
            {
                target.AppendLine(line);
            }

            // Lines from both streams reach progress, possibly from two threads at once, and
            // outside the lock.
            progress?.Report(line);
        }
    }
}
