/*
 * Geometry and number helpers, kept apart from the GUI. They cover a rectangle with intersection,
 * placing a side window beside or inside a main window, snapping text-scale percents to fixed
 * steps, mapping a drag position to a drop slot in a track list, and clamping, formatting and
 * parsing track edit times. Place uses Where to pick a side and InsideArea for the fallback
 * rectangle. Each TextScale conversion goes through Parse first, so any percent snaps to a step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CuePlayer.Core;

/// <summary>ウィンドウ・画面共通の座標だけの四角(GUIから切り離して計算を試験できる)。</summary>
public readonly record struct Box(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;

    public Box Intersect(Box o)
    {
        var x = Math.Max(X, o.X); var y = Math.Max(Y, o.Y);
        var r = Math.Min(Right, o.Right); var b = Math.Min(Bottom, o.Bottom);
        // Boxes that only touch, or do not overlap at all, give default, a zero-size box that
        // IsEmpty reports as empty. For example (0,0,10,10) and (10,0,5,5) give r = x = 10.
        return r > x && b > y ? new Box(x, y, r - x, b - y) : default;
    }
    /// <summary>寸法が無い四角。</summary>
    public bool IsEmpty => W <= 0 || H <= 0;
}

/// <summary>メインウィンドウの“横”に出す補助ウィンドウの置き場決め
/// (右に置けないなら左、どちらにも入らないなら内側)。</summary>
public static class SidePlacement
{
    public enum Spot { Right, Left, Inside }

    /// <summary>どこに置けるか。main..screen は作業領域内の座標。</summary>
    public static Spot Where(double width, Box main, Box screen, double gap) =>
        screen.Right - main.Right >= width + gap ? Spot.Right :
        main.X - screen.X >= width + gap ? Spot.Left :
        Spot.Inside;

    /// <summary>内側置き用の“置ける四角”(GUIから切り離して値で持つためここ)。</summary>
    public static Box InsideArea(Box main, Box screen)
    {
        var a = main.Intersect(screen);
        // If main lies wholly off the screen, the whole screen becomes the inside area.
        return a.IsEmpty ? screen : a;
    }

    /// <summary>左上座標。saved は内側置きで覚えた、置ける四角の右上からの相対位置。</summary>
    public static (double X, double Y) Place(double width, double height, Box main, Box screen, double gap,
        double insetTop, Box? avoid = null, (double DX, double DY)? saved = null)
    {
        switch (Where(width, main, screen, gap))
        {
            // y starts at main's top and is pushed down to the screen top. It is then pulled up so
            // the bottom fits: main.Y 900, screen bottom 1000, height 300 gives 700. The Min runs
            // last, so a window taller than the screen can end up above screen.Y.
            case Spot.Right: return (main.Right + gap, Math.Min(Math.Max(main.Y, screen.Y), screen.Bottom - height));
            case Spot.Left: return (main.X - gap - width, Math.Min(Math.Max(main.Y, screen.Y), screen.Bottom - height));
        }

        var area = InsideArea(main, screen);
        // Saved offsets are measured from the area's right edge and top, so a remembered spot
        // follows the main window. Without one, x keeps a double gap on the right and y uses
        // insetTop.
        var x = saved is { } q ? area.Right + q.DX - width : area.Right - width - gap * 2;
        var y = saved is { } p ? area.Y + p.DY : area.Y + insetTop;
        // 避ける四角と重なっていたら下へ逃がす。下に入らなければ上へ
        if (avoid is { } av && y < av.Bottom && y + height > av.Y)
        {
            var below = av.Bottom + gap;
            var above = av.Y - gap - height;
            // Below is tried first and taken only if a gap remains above the area bottom, then
            // above. If neither fits, y stays where it overlaps.
            if (below + height <= area.Bottom - gap) y = below;
            else if (above >= area.Y + gap) y = above;
        }
        // Keeps a gap inside the area on every side. Min is applied after Max, so when the window
        // is too big the right or bottom bound wins.
        return (Math.Min(Math.Max(x, area.X + gap), area.Right - width - gap), Math.Min(Math.Max(y, area.Y + gap), area.Bottom - height - gap));
    }
}

/// <summary>文字倍率の段と値の橋渡し。</summary>
public static class TextScale
{
    public const int Default = 100;
    public static readonly int[] Steps = [80, 90, 100, 110, 120];

    /// <summary>保存値から有効な %。5 未満は倍率とみて % へ変換し、最も近い段へ寄せる(同じ距離なら既定の段)。</summary>
    public static int Parse(double? raw)
    {
        // Null, NaN, infinite, zero or negative values fall back to Default.
        if (raw is not { } v || double.IsNaN(v) || double.IsInfinity(v) || v <= 0) return Default;
        if (v < 5) v *= 100;             // [0.5,2.0] の倍率 → %
        // The key is distance first, then a non-default flag. So 105 (tied between 100 and 110)
        // gives 100. For 115, MinBy keeps the first minimal element in Steps, giving 110.
        return Steps.MinBy(s => (Math.Abs(s - v), s == Default ? 0 : 1));
    }

    /// <summary>段の出し方。末尾の `%` まで含む。</summary>
    public static string Label(int percent) => $"{Parse(percent)}%";

    /// <summary>倍率(100% = 1.0)。</summary>
    public static double Factor(int percent) => Parse(percent) / 100.0;

    /// <summary>寸法を置き換える共通式。0.5 pt 刻みへ丸める。</summary>
    public static double Size(double baseSize, int percent) => Math.Round(baseSize * Factor(percent) * 2, MidpointRounding.AwayFromZero) / 2;

    /// <summary>倍率を掛けた距離。小数は四捨五入する。</summary>
    public static double Length(double baseLength, int percent) => Math.Round(baseLength * Factor(percent), MidpointRounding.AwayFromZero);
    /// <summary>余白のように“小さくはしない”距離。</summary>
    public static double Grow(double baseLength, int percent) => Math.Max(baseLength, Length(baseLength, percent));
}

/// <summary>曲リストの並び替えの落とし先(GUI から切り離して試験できる)。rowStep は行の高さ。</summary>
public static class TrackDropSlot
{
    public static (int At, int List, bool SectionStart) At(double y, double rowStep, IReadOnlyList<(int List, ListSection? Section)> rows, int trackCount)
    {
        // Adding half a row picks the nearest row boundary. With rowStep 20, y = 45 gives 2 and y
        // = 55 gives 3. The result is limited to 0..rows.Count.
        var at = Math.Clamp((int)Math.Floor((y + rowStep / 2) / rowStep), 0, rows.Count);
        if (at >= rows.Count) return (at, trackCount, false);             // 最後の行の下 = 最後へ
        if (rows[at].Section != null) return (at, rows[at].List, false);  // ヘッダを指した = そのセクションの先頭へ
        // SectionStart marks a drop just below a header, which makes the track the first one in
        // that section.
        return (at, rows[at].List, at > 0 && rows[at - 1].Section != null);
    }

    public static bool BelowRows(double y, double rowStep, int rowCount) => y >= rowCount * rowStep;

    /// <summary>見えている曲の並びの中で、落とし先 at に当たる曲とその位置。範囲の前なら先頭、後ろなら末尾の次。
    /// 曲が無ければ null。</summary>
    public static (string Path, int List, bool SectionStart)? Stored(IReadOnlyList<(string Path, int List)> visible,
        int at, bool sectionStart)
    {
        if (visible.Count == 0) return null;
        if (at >= 0 && at < visible.Count) return (visible[at].Path, visible[at].List, sectionStart);
        if (at < 0) return (visible[0].Path, visible[0].List, false);
        // Past the end, the last track is returned with List + 1, meaning the slot after it.
        return (visible[^1].Path, visible[^1].List + 1, false);
    }
}

/// <summary>曲の編集の数値(区切り・フェード・ループ)。GUI から切り離して試験できる。</summary>
public record struct EditValues(double Start, double End, double FadeIn, double FadeOut, (double In, double Out)? Loop)
{
    /// <summary>区切り・フェード・ループを有効な範囲へ収める。
    /// ループがあれば区切りをループが収まるよう広げ、0.5 秒を超える長さのときだけ残す。</summary>
    public EditValues Clamped(double duration)
    {
        // 曲の長さが分からない時は End(最低 1 秒)を長さとみる
        var d = duration > 0 ? duration : Math.Max(End, 1);
        // end is at least 1 second and at most d. start is at least 0 and at least one second
        // before end. With d = 10, End 0.4 and Start 3, the result is end 1 and start 0.
        var end = Math.Min(Math.Max(End, 1.0), d);
        var start = Math.Min(Math.Max(Start, 0), Math.Max(end - 1, 0));
        (double In, double Out)? loop = null;
        // A loop widens the range so it fits, but never below 0 or past the duration. The loop is
        // then kept only when it is longer than 0.5 seconds, otherwise it is dropped.
        if (Loop is { } l) { start = Math.Min(start, Math.Max(l.In, 0)); end = Math.Max(end, Math.Min(l.Out, d)); var a = Math.Max(l.In, start); var b = Math.Min(l.Out, end); loop = b > a + 0.5 ? (a, b) : null; }
        else loop = Loop;
        // Each fade is capped at 20 seconds before being fitted into the final range.
        var (fi, fo) = FitFades(Math.Clamp(FadeIn, 0, 20), Math.Clamp(FadeOut, 0, 20), end - start);
        return new EditValues(start, end, fi, fo, loop);
    }
    /// <summary>
    /// These read the stored fields as they are, not the result of Clamped.
    /// </summary>
    public double MaxFadeIn => Math.Max(Math.Min(20, End - Start - FadeOut), 0);
    public double MaxFadeOut => Math.Max(Math.Min(20, End - Start - FadeIn), 0);

    /// <summary>入りと抜けのフェードが長さに収まらない時は抜け(fade out)を優先して詰める。</summary>
    public static (double FadeIn, double FadeOut) FitFades(double fadeIn, double fadeOut, double length)
    {
        fadeIn = Math.Max(fadeIn, 0); fadeOut = Math.Max(fadeOut, 0);
        // A non-finite or non-positive length only removes negative fades.
        if (!double.IsFinite(length) || length <= 0) return (fadeIn, fadeOut);
        var o = Math.Min(fadeOut, length);
        // Fade out takes its share first and fade in gets the rest. Length 5, in 4, out 3 gives in
        // 2, out 3.
        return (Math.Min(fadeIn, length - o), o);
    }

    /// <summary>M:SS.t(tenths=false で M:SS)。</summary>
    public static string Clock(double t, bool tenths = true)
    {
        t = Math.Max(t, 0);
        if (!tenths)
        {
            var s = (int)Math.Round(t);
            return $"{s / 60}:{s % 60:00}";
        }
        // Rounding to tenths before splitting carries over properly: 59.96 becomes q = 600 and
        // shows "1:00.0", not "0:60.0".
        var q = (int)Math.Round(t * 10);
        return $"{q / 600}:{q / 10 % 60:00}.{q % 10}";
    }

    /// <summary>「秒」「分:秒」「時:分:秒」で書いた時刻を秒へ。読めなければ null。</summary>
    public static double? Parse(string text)
    {
        // A full-width colon counts as ':'. "1:02:03.5" gives 3.5 + 2×60 + 1×3600 = 3723.5.
        var parts = text.Trim().Replace('：', ':').Split(':');
        if (parts.Length < 1 || parts.Length > 3) return null;
        if (!double.TryParse(parts[^1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds) || seconds < 0 || !double.IsFinite(seconds)) return null;
        double total = seconds, unit = 60;
        for (var i = parts.Length - 2; i >= 0; i--)
        {
            // Hour and minute parts must be plain digits, with no sign or decimal point. They are
            // not limited to 59, so "90:00" gives 5400.
            if (!int.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var v)) return null;
            total += v * unit;
            unit *= 60;
        }
        return total;
    }
}
