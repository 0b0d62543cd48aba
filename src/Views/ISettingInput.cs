/*
 * Declares the field kinds and the contract each setting input control implements.
 */
using System;
using System.Windows;

namespace DralaTra.Views;

internal enum FieldKind { Text, Number, Toggle }

/// <summary>Common interface for the per-field input controls.</summary>
internal interface ISettingInput
{
    /// <summary>
    /// The WPF element placed in the view; values cross the interface as strings for every kind.
    /// </summary>
    UIElement Element { get; }
    /// <summary>Get or set the string value of the input.</summary>
    string Value { get; set; }
    /// <summary>Fires when the value changes.</summary>
    event EventHandler ValueChanged;
}
