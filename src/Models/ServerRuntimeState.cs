/*
 * Lifecycle states of the managed server, including installing, updating and error.
 */
namespace DralaTra.Models;

public enum ServerRuntimeState
{
    NotInstalled,
    Stopped,
    Starting,
    Running,
    Stopping,
    Updating,
    Error
}
