/*
 * An immutable notice shown to users; its body, level and link are optional.
 */
namespace DralaTra.Models;

public sealed record NoticeItem(
    string Title,
    string DateText,
    string? Body = null,
    string? Level = null,
    string? Link = null);
