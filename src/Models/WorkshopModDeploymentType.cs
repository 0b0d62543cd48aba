/*
 * Lists the categories a workshop mod can be deployed as.
 */
namespace DralaTra.Models;

public enum WorkshopModDeploymentType
{
    /// <summary>
    /// Value zero, so an unset field defaults to Unknown.
    /// </summary>
    Unknown,
    Ue4ss,
    Lua,
    PalSchema,
    LogicMods,
    Paks
}
