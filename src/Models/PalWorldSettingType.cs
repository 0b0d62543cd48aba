/*
 * Value kinds that a setting definition can declare, from plain text to lists.
 */
namespace DralaTra.Models;

public enum PalWorldSettingType
{
    String,
    Integer,
    Float,
    Boolean,
    Enum,
    List,
    Raw
}
