/*
 * Names each state that installing or checking the mod loader can report.
 */
namespace DralaTra.Models;

public enum Ue4ssInstallState
{
    ServerNotInstalled,
    WorkshopNotFound,
    WorkshopDownloaded,
    ServerCopyReady,
    RestartRequired,
    Ready,
    ReadyNeedsApply,
    UpdateAvailable,
    Broken,
    InvalidPackage,
    Incompatible
}
