/*
 * Partial MainWindow code that reacts to change notifications from the player, pad catalog,
 * engine, UI settings, megaphone and updater by refreshing the matching parts of the window. It
 * also drives playlist drag-and-drop highlighting, the pad redraw timer and copying of video
 * frames into a bitmap. Most handlers only route an event to one or more Update/Rebuild methods,
 * choosing them by the changed property name. An empty property name is treated as "everything
 * changed" where the handler checks for it. The file ends with small helpers for text blocks,
 * eased animations, pad bank paging and track lookups.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CuePlayer.App.Controls;
using CuePlayer.Core;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace CuePlayer.App
{
    public partial class MainWindow
    {

        /// <summary>
        /// Converts a screen point to window coordinates before hit-testing, because DropTargetAt
        /// works in window space; the shown playlist's ID is passed along with the point.
        /// </summary>
        private string qu(System.Windows.Point screen)
        {
            return this.DropTargetAt(base.PointFromScreen(screen), this.ui.ShownPlaylistID());
        }

        private void qv(string id)
        {
            // Only the border whose Tag equals id gets the accent brush; a null id turns every
            // target transparent, which clears the highlight.
            foreach (Border b in this.PlaylistTargets())
            {
                b.BorderBrush = id != null && object.Equals(b.Tag, id) ? Palette.Brush("AccentBrush") : System.Windows.Media.Brushes.Transparent;
            }
            // The special new-playlist target shows a hint sized by the current selection count;
            // any other target hides a drop box that is still visible.
            if (id == "cueplayer-new-playlist")
            {
                this.ShowTrackNewListHint(this.ui.Selection.Count);
            }
            else if (this.DropBox.Visibility == Visibility.Visible)
            {
                this.HideDrop();
            }
        }

        private void qw()
        {
            // Clears the drop guard before hiding the drop box, so no stale guard state is left
            // for the next drag.
            this.dropGuard.Clear();
            this.HideDrop();
        }

        private void qx(object sender, EventArgs e)
        {
            Palette.DarkTitleBar(this, Palette.Current == AppTheme.Dark);
        }

        private void qy(object sender, EventArgs e)
        {
            // Pads are only redrawn while the window is shown and the pad panel is visible; either
            // way the timer stops once no pad is playing, so it ticks only while playback needs
            // drawing.
            if (this.Hidden() || !this.PadPanel.IsVisible)
            {
                if (this.Pads.Playing.Count == 0)
                {
                    this.padTimer.Stop();
                }
            }
            else
            {
                foreach (CuePlayer.App.Controls.PadButton pad in this.PadPanel.Children)
                {
                    pad.InvalidateVisual();
                }
                if (this.Pads.Playing.Count == 0)
                {
                    this.padTimer.Stop();
                }
            }
        }

        private void qz(object sender, PropertyChangedEventArgs e)
        {
            // An empty property name follows the INotifyPropertyChanged convention for "all
            // properties changed", so the media reload also runs then.
            if (e.PropertyName is "Current" or "")
            {
                this.LoadArtwork();
                this.LoadVideo();
                this.FollowSelection();
            }
            // Keeps the video clock in step with the player's clock on every player change, not
            // just when the track changes.
            this.video?.SetClock(this.Player.Clock.Position, this.Player.IsPlaying);
            this.UpdateHeader();
            this.UpdateTransport();
            this.UpdateFooter();
            // Tabs are rebuilt only on a track or play-state change (or a full refresh), because
            // other player changes do not affect them.
            if (e.PropertyName is "Current" or nameof(Player.IsPlaying) or "")
            {
                this.RebuildTabs();
            }
        }

        private void ra(object? sender, PropertyChangedEventArgs e)
        {
            this.UpdateTimes();
            this.video?.SetClock(this.Player.Clock.Position, this.Player.IsPlaying);
        }

        private void rb(object sender, EventArgs e)
        {
            if (this.Hidden())
            {
                return;
            }
            CuePlayer.Core.VideoFeed video = this.video;
            System.Windows.Media.Imaging.WriteableBitmap? target = this.videoBitmap;
            // Skips the frame when there is no feed or bitmap, or when the bitmap width no longer
            // matches the feed, so WritePixels never gets a rect larger than the bitmap.
            if (video == null || target == null || target.PixelWidth != video.Width)
            {
                return;
            }
            // The pixel buffer is reallocated only when its size changes, e.g. Stride 7680 and
            // Height 1080 need 8,294,400 bytes.
            if (this.videoPixels.Length != video.Stride * video.Height)
            {
                this.videoPixels = new byte[video.Stride * video.Height];
            }
            // videoSeen is passed by ref so CopyLatest can update it; a false result means no
            // frame was copied and nothing is drawn.
            if (!video.CopyLatest(ref this.videoSeen, this.videoPixels))
            {
                return;
            }
            // HangWatch marks the bitmap write so a slow frame upload can be timed.
            using (HangWatch.Mark("영상 장면 그리기"))
            {
                target.WritePixels(new System.Windows.Int32Rect(0, 0, video.Width, video.Height), this.videoPixels, video.Stride, 0);
            }
        }

        private void rc(object sender, PropertyChangedEventArgs e)
        {
            this.UpdateHeader();
            if (e.PropertyName == nameof(PadCatalog.Visible))
            {
                this.UpdatePadPlacement();
            }
            if (e.PropertyName is nameof(PadCatalog.Pages) or
                nameof(PadCatalog.PageIndex) or "")
            {
                this.BuildPadPageBar();
            }
            if (e.PropertyName == nameof(PadCatalog.Arranging))
            {
                this.PadDone.Visibility = this.Pads.Arranging
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
            // Restarts the pad timer when some pad starts playing; qy is the handler that stops it
            // again.
            if (this.Pads.Playing.Count > 0 && !this.padTimer.IsEnabled)
            {
                this.padTimer.Start();
            }
            this.UpdatePadNow();
            foreach (CuePlayer.App.Controls.PadButton pad in this.PadPanel.Children)
            {
                pad.InvalidateVisual();
            }
        }

        private void rd(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Engine.Alert))
            {
                this.UpdateHeader();
            }
            // In console layout the meter column is widened from 52 to 88 when a preview device is
            // set, leaving space for a second meter.
            if (this.ui.Console)
            {
                this.MeterColumn.Width = new GridLength(
                    this.engine.Output.PreviewDevice != null ? 88 : 52);
            }
            if (e.PropertyName == nameof(Engine.Holding))
            {
                this.UpdateHolding();
            }
        }

        private void re(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(UiSettings.SelectedList):
                case nameof(UiSettings.RenamingKey):
                case nameof(UiSettings.Locked):
                    // Locking the UI also ends pad arranging, so pads cannot be rearranged while
                    // locked.
                    if (this.ui.Locked)
                    {
                        this.Pads.Arranging = false;
                    }
                    this.RebuildTabs();
                    this.UpdateMissing();
                    break;
                case nameof(UiSettings.ShowArtwork):
                    this.UpdateHeader();
                    break;
                case nameof(UiSettings.FloatOnTop):
                    this.Topmost = this.ui.FloatOnTop;
                    break;
                case nameof(UiSettings.Selection):
                    this.UpdateFooter();
                    break;
                case nameof(UiSettings.Unified):
                case nameof(UiSettings.Console):
                    this.ApplyDesign();
                    break;
                case nameof(UiSettings.PlaylistPlacement):
                    // Changing placement unfolds the side panel first, so the new placement does
                    // not start folded.
                    this.sideFolded = false;
                    this.ApplyPlacement();
                    break;
                case nameof(UiSettings.SideListWidth):
                    this.FitSide();
                    break;
                case nameof(UiSettings.PadWindow):
                    this.UpdatePadPlacement();
                    break;
                case nameof(UiSettings.PlainBar):
                    this.Wave.InvalidateVisual();
                    break;
                // A theme change redraws every element that draws with theme brushes; console
                // layout is rebuilt too because ApplyDesign sets its colours.
                case nameof(UiSettings.Theme):
                    this.StyleSide();
                    this.RebuildTabs();
                    this.UpdateHeader();
                    this.UpdateTimes();
                    this.UpdateMegaphone();
                    this.UpdatePreview();
                    this.List.InvalidateVisual();
                    this.Wave.InvalidateVisual();
                    foreach (CuePlayer.App.Controls.PadButton pad in this.PadPanel.Children)
                    {
                        pad.InvalidateVisual();
                    }
                    this.BuildPadPageBar();
                    if (this.ui.Console)
                    {
                        this.ApplyDesign();
                    }
                    break;
            }
        }

        private void rf()
        {
            this.UpdateMissing();
            this.UpdateEmpty();
            this.UpdateFooter();
        }

        private void rg()
        {
            // The side list is rebuilt only while it is shown; RebuildSideSoon defers the work.
            if (this.SideShown)
            {
                this.RebuildSideSoon();
            }
        }

        private void rh(object sender, EventArgs e)
        {
            // Console clock shows local 24-hour time.
            this.ConsoleClock.Text = DateTime.Now.ToString("HH:mm:ss");
        }

        private void ri(object sender, PropertyChangedEventArgs e)
        {
            this.UpdatePreview();
        }

        private void rj(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Megaphone.Status) ||
                e.PropertyName == nameof(Megaphone.NextSchedule) ||
                e.PropertyName == nameof(Megaphone.Schedules))
            {
                this.UpdateMegaphone();
            }
        }

        private void rk(object sender, EventArgs e)
        {
            // Each tick flips opacity between 1.0 and 0.55, making the megaphone button blink.
            this.MegaphoneButton.Opacity = this.MegaphoneButton.Opacity < 1.0 ? 1.0 : 0.55;
        }

        private void rl(object sender, PropertyChangedEventArgs e)
        {
            this.UpdateUpdateBanner();
        }

        private void rm(object sender, PropertyChangedEventArgs e)
        {
            // The update banner depends on whether the engine is playing, so only IsPlaying
            // changes refresh it here.
            if (e.PropertyName == nameof(Engine.IsPlaying))
            {
                this.UpdateUpdateBanner();
            }
        }

        private void rn(object sender, SizeChangedEventArgs e)
        {
            this.FitTitle();
        }

        private void ro(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.FitTitle();
        }

        private void rp(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Pad placement needs a loaded, visible window; visibility changes before load are
            // ignored.
            if (this.IsVisible && this.IsLoaded)
            {
                this.UpdatePadPlacement();
            }
        }

        private void rq(object sender, System.Windows.RoutedEventArgs e)
        {
            // Focuses the list when the window is activated; a separate pad window is shown again
            // when pads are set to open in their own window and are visible.
            this.List.Focus();
            if (this.ui.PadWindow && this.Pads.Visible)
            {
                App.ShowPads();
            }
        }

        private void rr(object? sender, EventArgs e)
        {
            // Re-checks library files and reloads account data, so file and account state that
            // changed in the meantime is picked up.
            this.Lib.RecheckFiles();
            this.engine.Account.Refresh();
            this.engine.Account.LoadOwned();
        }

        /// <summary>
        /// Builds a 13-point text block with a 5-unit bottom margin for stacking lines; the brush
        /// key defaults to TextBrush.
        /// </summary>
        internal static System.Windows.Controls.TextBlock rt(string text, string brush = "TextBrush")
        {
            System.Windows.Controls.TextBlock block = Ui.Text(text, 13, brush, false, true);
            block.Margin = new System.Windows.Thickness(0, 0, 0, 5);
            return block;
        }

        /// <summary>
        /// Same layout as rt: 13-point text, TextBrush by default, 5-unit bottom margin.
        /// </summary>
        internal static System.Windows.Controls.TextBlock ru(string text, string brush = "TextBrush")
        {
            System.Windows.Controls.TextBlock block = Ui.Text(text, 13, brush, false, true);
            block.Margin = new System.Windows.Thickness(0, 0, 0, 5);
            return block;
        }

        private static System.Windows.Media.Animation.DoubleAnimation rx(double to, int ms, System.Windows.Media.Animation.EasingMode mode, [Optional, DefaultParameterValue(0)] int delay, ref eu state)
        {
            // When state.instant is set, both duration and start delay become zero, so the
            // animation jumps straight to its end value.
            System.Windows.Media.Animation.DoubleAnimation animation = new System.Windows.Media.Animation.DoubleAnimation(to, System.TimeSpan.FromMilliseconds(state.instant ? 0 : ms))
            {
                BeginTime = System.TimeSpan.FromMilliseconds(state.instant ? 0 : delay),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = mode },
            };
            return animation;
        }

        private void sd()
        {
            // Steps the pad catalog one bank back; se steps one bank forward.
            this.Pads.MovePage(-1);
        }

        private void se()
        {
            this.Pads.MovePage(1);
        }

        private void sf()
        {
            // Removing a bank needs OK in a confirmation box; Cancel or closing the box leaves the
            // bank in place.
            if (System.Windows.MessageBox.Show(this, "'" + this.Pads.Page.Name +
                "' 뱅크를 지울까요? 이 뱅크의 칸 지정 · 칸 편집이 지워져요 (소리 파일은 그대로)",
                "뱅크 지우기", System.Windows.MessageBoxButton.OKCancel)
                == System.Windows.MessageBoxResult.OK)
            {
                this.Pads.RemovePage();
            }
        }

        private bool sh(CuePlayer.Core.Track t)
        {
            // Selection is keyed by file path, so a track counts as selected when its path is in
            // the selection.
            return this.ui.Selection.Contains(t.Path);
        }

        private double? si(CuePlayer.Core.Track t)
        {
            // Play length comes from Player.PlayLength given the library's recorded duration for
            // the track's path; the result is nullable.
            return Player.PlayLength(t, this.engine.Library.Duration(t.Path));
        }
    }
}
