using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CuePlayer.App;

/// <summary>One run of text in a cell, with its bold, ink and no-break flags.</summary>
public sealed record SheetText(
    string Text, bool Bold = false, SheetInk Ink = SheetInk.Normal, bool NoBreak = false);

/// <summary>A band's name and count, and whether the band is a stop.</summary>
public sealed record SheetBand(string Name, string Count, bool Stop);

/// <summary>One row of the sheet: its cells, an optional band, and the gone and aux flags.</summary>
public sealed record SheetRow(
    IReadOnlyList<IReadOnlyList<SheetText>> Cells, SheetBand? Band = null, bool Gone = false, bool Aux = false);

/// <summary>A printed sheet as data: title, sub-lines, columns, column width shares, rows and footer.</summary>
public sealed record SheetModel(
    string Title, IReadOnlyList<string> Sub, IReadOnlyList<string> Columns,
    IReadOnlyList<double> Shares, IReadOnlyList<SheetRow> Rows, string? Footer);
