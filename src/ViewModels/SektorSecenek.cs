/*
 * Declares an immutable record pairing a Key string with an Etiket string.
 */
namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Two instances are equal when both Key and Etiket match.
/// </summary>
public sealed record SektorSecenek(string Key, string Etiket);
