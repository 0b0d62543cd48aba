/*
 * Writes the mod screen's state as plain text for the clipboard, so a user can paste everything a
 * helper needs to see in one go.
 */
using System.Text;
using DralaTra.Models;

namespace DralaTra.Services;

public sealed class ModDiagnosticsService
{
    public string Build(ModManagementSnapshot snapshot, string lastError)
    {
        var ue4ss = snapshot.Ue4ssStatus;
        var text = new StringBuilder()
            .AppendLine($"시각: {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
            .AppendLine($"Workshop 경로: {snapshot.WorkshopRootPath}")
            .AppendLine($"PalModSettings.ini: {snapshot.PalModSettingsPath}")
            .AppendLine($"WorkshopRootDir 충돌: {(snapshot.HasWorkshopRootConflict ? "있음 (" + snapshot.WorkshopRootSetting + ")" : "없음")}")
            .AppendLine($"클라이언트 MOD 허용: {snapshot.AllowClientMod}")
            .AppendLine($"UE4SS 상태: {ue4ss.State} / 버전 {ue4ss.Version} / {ue4ss.Message}")
            .AppendLine($"UE4SS 원본: {ue4ss.SourcePath}")
            .AppendLine($"UE4SS 서버 복사본: {ue4ss.ServerWorkshopPath}")
            .AppendLine($"UE4SS 배포 매니페스트: {ue4ss.ManagedManifestPath}")
            .AppendLine($"UE4SS 설치 폴더: {ue4ss.NativeInstallPath}")
            .AppendLine($"수동 설치 흔적: {(snapshot.LegacyUe4ssFiles.Count == 0 ? "없음" : string.Join(", ", snapshot.LegacyUe4ssFiles))}")
            .AppendLine($"MOD {snapshot.Mods.Count}개:");
        foreach (var mod in snapshot.Mods)
        {
            text.AppendLine($"- {mod.WorkshopId} | {mod.PackageName} | {mod.Version} | 서버용={mod.IsServerCompatible} 복사={mod.IsCopiedToServer} " +
                            $"활성={mod.IsActive} 배포={mod.IsDeployed} 업데이트={mod.IsUpdateAvailable} 중복={mod.HasDuplicatePackageName}" +
                            (string.IsNullOrWhiteSpace(mod.ErrorText) ? string.Empty : " 오류=" + mod.ErrorText));
        }

        return text.AppendLine($"마지막 오류: {(string.IsNullOrWhiteSpace(lastError) ? "없음" : lastError)}").ToString();
    }
}
