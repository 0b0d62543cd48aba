/*
 * Replaces a mod folder on the server as one step: the new files are copied into a staging folder
 * beside the target, checked, and only then swapped in for the old folder, which is put back if
 * the swap fails. Every target must lie inside the root the caller names.
 */
using System.IO;

namespace DralaTra.Services;

public sealed class ModFileDeploymentService
{
    public async Task ReplaceDirectoryAsync(
        string source,
        string target,
        string rootPath,
        Func<string, bool> validateStaging,
        CancellationToken cancellationToken = default)
    {
        EnsurePathInsideRoot(target, rootPath);
        if (!Directory.Exists(source))
        {
            throw new DirectoryNotFoundException("복사할 MOD 폴더를 찾을 수 없습니다: " + source);
        }

        var suffix = Guid.NewGuid().ToString("N");
        var staging = target + ".t2-staging-" + suffix;
        var old = target + ".t2-old-" + suffix;
        try
        {
            await OfficialBackupRestoreService.CopyDirectoryAsync(source, staging, cancellationToken);
        }
        catch
        {
            TryDeleteDirectory(staging);
            throw;
        }

        if (!validateStaging(staging))
        {
            TryDeleteDirectory(staging);
            throw new InvalidOperationException("복사한 MOD 파일의 검증에 실패했습니다. Workshop 원본을 확인해주세요.");
        }

        if (Directory.Exists(target))
        {
            Directory.Move(target, old);
        }

        try
        {
            Directory.Move(staging, target);
        }
        catch
        {
            if (Directory.Exists(old) && !Directory.Exists(target))
            {
                Directory.Move(old, target);
            }

            TryDeleteDirectory(staging);
            throw;
        }

        TryDeleteDirectory(old);
    }

    /// <summary>
    /// Compares full paths, so "..\" segments cannot lead outside the root.
    /// </summary>
    public static void EnsurePathInsideRoot(string path, string root)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("서버 폴더 밖의 경로는 변경할 수 없습니다: " + path);
        }
    }

    public static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // 남은 폴더는 다음 작업에 영향을 주지 않으므로 삭제 실패는 무시합니다.
        }
    }
}
