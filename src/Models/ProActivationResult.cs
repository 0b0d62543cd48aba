/*
 * The outcome of a licence activation attempt, with a message for display.
 */
namespace DralaTra.Models;

public sealed class ProActivationResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = string.Empty;
}
