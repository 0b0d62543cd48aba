/*
 * Chooses whether the update dialog shows an up-to-date build or a required update.
 */
namespace DralaTra;

public enum UpdateDialogMode
{
    UpToDate,
    UpdateRequired
}
