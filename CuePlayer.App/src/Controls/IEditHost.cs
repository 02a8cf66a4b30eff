/*
 * Declares the members an editor beneath a cue line relies on: duration, shown values,
 * editability, on-air state and position, the track, and calls to apply changed values or listen
 * from a time.
 */
using CuePlayer.Core;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SdBitmap = System.Drawing.Bitmap;
using SdImage = System.Drawing.Image;

namespace CuePlayer.App.Controls;

/// <summary>The cue-properties editor the Cue Sheet hosts beneath the selected line.</summary>
public interface IEditHost
{
    double Duration { get; }
    EditValues Shown { get; }
    bool Editable { get; }
    bool OnAir { get; }
    double OnAirPosition { get; }
    Track Track { get; }
    bool LoopEditable { get; }
    void Change(EditValues v, bool final);
    void Listen(double from);
    event RoutedEventHandler Unloaded;
}
