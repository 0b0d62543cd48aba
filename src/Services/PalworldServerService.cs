/*
 * Owns the dedicated server process: where the server lives, its settings file, and its life from
 * start to stop. State follows the process and raises StateChanged on every change. An exit that
 * StopAsync did not ask for leaves the server Stopped with HasCrashed set, which the automation's
 * crash recovery reads. A server left running by an earlier launcher session is recognised by its
 * process path, so the screens that must not change files under a running server still refuse.
 */
using System.Diagnostics;
using System.IO;
using DralaTra.Models;

namespace DralaTra.Services;

public sealed class PalworldServerService
{
    private static readonly string[] ServerProcessNames = ["PalServer", "PalServer-Win64-Shipping-Cmd"];

    private readonly AppSettings _settings;
    private readonly PalworldSettingsEditorService _editor;
    private Process? _process;
    private bool _stopRequested;
    private ServerRuntimeState _state;

    public PalworldServerService(AppSettings settings, PalworldSettingsEditorService editor)
    {
        _settings = settings;
        _editor = editor;
        _state = !IsServerInstalled() ? ServerRuntimeState.NotInstalled
            : IsServerRunning() ? ServerRuntimeState.Running
            : ServerRuntimeState.Stopped;
    }

    public event EventHandler? StateChanged;

    public ServerRuntimeState State => _state;

    /// <summary>
    /// True after the server exited without being asked to; cleared by the next start or stop.
    /// </summary>
    public bool HasCrashed { get; private set; }

    public string GetServerFolderPath() => SteamCmdService.GetServerFolderPath(_settings.ServerInstallPath);

    public bool IsServerInstalled() => !string.IsNullOrEmpty(SteamCmdService.FindPalServerExe(_settings.ServerInstallPath));

    /// <summary>
    /// The server leaves its settings file empty until it is configured, so a file without
    /// OptionSettings is first filled from the DefaultPalWorldSettings.ini shipped with it.
    /// </summary>
    public string GetSettingsFilePath()
    {
        var serverFolder = GetServerFolderPath();
        var path = Path.Combine(serverFolder, "Pal", "Saved", "Config", "WindowsServer", "PalWorldSettings.ini");
        var defaultsPath = Path.Combine(serverFolder, "DefaultPalWorldSettings.ini");
        if (File.Exists(defaultsPath)
            && (!File.Exists(path) || !PalworldSettingsEditorService.ContainsOptionSettings(File.ReadAllText(path))))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Copy(defaultsPath, path, overwrite: true);
        }

        return path;
    }

    public PalworldServerSettingsSummary GetSettingsSummary()
    {
        var settings = _editor.Load(GetSettingsFilePath());
        int ReadInt(string key, int fallback) => int.TryParse(settings.Get(key), out var value) ? value : fallback;
        return new PalworldServerSettingsSummary(
            settings.Get("ServerName"),
            ReadInt("ServerPlayerMaxNum", 32),
            !string.IsNullOrWhiteSpace(settings.Get("ServerPassword")),
            !string.IsNullOrWhiteSpace(PalworldSettingsEditorService.GetAdminPassword(settings)),
            PalworldSettingsEditorService.GetBool(settings, "bIsPvP"),
            settings.Get("Difficulty"),
            settings.Get("PublicIP"),
            ReadInt("PublicPort", 8211),
            PalworldSettingsEditorService.GetBool(settings, "RCONEnabled"),
            ReadInt("RCONPort", 25575));
    }

    /// <summary>
    /// Runs an install or update under the Updating state; afterwards the state is Stopped, or
    /// NotInstalled when the server files are still missing.
    /// </summary>
    public async Task<T> RunUpdateAsync<T>(Func<Task<T>> update)
    {
        if (IsServerRunning())
        {
            throw new InvalidOperationException("서버 실행 중에는 업데이트할 수 없습니다. 서버를 먼저 중지해주세요.");
        }

        SetState(ServerRuntimeState.Updating);
        try
        {
            return await update();
        }
        finally
        {
            SetState(IsServerInstalled() ? ServerRuntimeState.Stopped : ServerRuntimeState.NotInstalled);
        }
    }

    public async Task StartAsync()
    {
        if (!IsServerInstalled())
        {
            throw new InvalidOperationException("Palworld Dedicated Server가 설치되어 있지 않습니다. 서버를 먼저 설치해주세요.");
        }

        if (IsServerRunning())
        {
            throw new InvalidOperationException("서버가 이미 실행 중입니다.");
        }

        SetState(ServerRuntimeState.Starting);
        try
        {
            await Task.Run(GetSettingsFilePath);
            var exe = SteamCmdService.FindPalServerExe(_settings.ServerInstallPath);
            var startInfo = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = false };
            // -publiclobby lists the server among the Community servers; nothing else is passed.
            if (_settings.CommunityServerEnabled)
            {
                startInfo.ArgumentList.Add("-publiclobby");
            }

            var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            process.Exited += (_, _) => OnProcessExited(process);
            _stopRequested = false;
            HasCrashed = false;
            process.Start();
            _process = process;
            SetState(ServerRuntimeState.Running);
        }
        catch
        {
            SetState(ServerRuntimeState.Error);
            throw;
        }
    }

    /// <summary>
    /// requestShutdown asks the server to save and quit (the REST API's shutdown); when it
    /// succeeds the server gets up to 30 seconds, and whatever still runs then is killed with its
    /// whole process tree. A failed request is ignored and the process is killed at once.
    /// </summary>
    public async Task StopAsync(Func<Task>? requestShutdown = null)
    {
        _stopRequested = true;
        HasCrashed = false;
        SetState(ServerRuntimeState.Stopping);
        var processes = FindServerProcesses();
        if (requestShutdown is not null)
        {
            try
            {
                await requestShutdown();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                foreach (var process in processes)
                {
                    await process.WaitForExitAsync(timeout.Token);
                }
            }
            catch
            {
                // REST API가 꺼져 있거나 응답하지 않으면 프로세스를 바로 종료합니다.
            }
        }

        foreach (var process in processes.Where(process => !process.HasExited))
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }

        _process = null;
        SetState(IsServerInstalled() ? ServerRuntimeState.Stopped : ServerRuntimeState.NotInstalled);
    }

    public bool IsServerRunning() => FindServerProcesses().Count > 0;

    private void OnProcessExited(Process process)
    {
        if (!ReferenceEquals(process, _process) || _stopRequested)
        {
            return;
        }

        HasCrashed = true;
        SetState(ServerRuntimeState.Stopped);
    }

    /// <summary>
    /// The process this launcher started, plus any server process whose file lies in the server
    /// folder, such as one started by an earlier launcher session.
    /// </summary>
    internal List<Process> FindServerProcesses()
    {
        var processes = new List<Process>();
        if (_process is { HasExited: false })
        {
            processes.Add(_process);
        }

        var serverFolder = Path.GetFullPath(GetServerFolderPath());
        foreach (var process in ServerProcessNames.SelectMany(Process.GetProcessesByName))
        {
            try
            {
                if (process.Id != _process?.Id
                    && process.MainModule?.FileName.StartsWith(serverFolder, StringComparison.OrdinalIgnoreCase) == true)
                {
                    processes.Add(process);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
                // 종료되었거나 접근할 수 없는 프로세스는 서버 판정에서 제외합니다.
            }
        }

        return processes;
    }

    private void SetState(ServerRuntimeState state)
    {
        if (_state == state)
        {
            return;
        }

        _state = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
