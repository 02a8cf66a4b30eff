/*
 * Keeps the app's colours in one place and applies the chosen theme to them. Apply records the
 * theme, then writes a frozen SolidColorBrush under each fixed key into the application resources,
 * picking the dark or light value per key. Afterwards it pushes the title-bar mode and caption
 * colour to every open window through DWM. Brush and ColorOf read those entries back, so they only
 * work after Apply has run. Raw and Parse turn a theme into its stored label and back.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using CuePlayer.Core;

namespace CuePlayer.App;

/// <summary>색은 한 곳에서만 — 화면은 이 브러시만 쓴다. 신버전 iOS(따뜻한 다크)·macOS(차분한 라이트) 감각.</summary>
public static class Palette
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    private const int DwmCaptionColor = 35;  // 제목바 배경(Windows 11)

    public static AppTheme Current { get; private set; }

    public static string Raw(this AppTheme t) => t == AppTheme.Light ? "라이트" : "다크";
    /// <summary>
    /// Anything other than the light label, including null or an empty string, parses as Dark.
    /// </summary>
    public static AppTheme Parse(string raw) => raw == "라이트" ? AppTheme.Light : AppTheme.Dark;

    public static void Apply(AppTheme theme)
    {
        // Set before DarkTitleBar runs below, because it reads Current through MonitorColors.For.
        Current = theme;
        var dark = theme == AppTheme.Dark;
        // Writing an existing key replaces that entry, so elements that reference these keys
        // dynamically repaint with the new theme.
        var r = Application.Current.Resources;

        // Freezing makes each brush immutable and cheaper to share.
        void Put(string key, Color d) => r[key] = Freeze(new SolidColorBrush(d));

        // Gray and Rgb take 0–1 fractions and truncate them. For example, Gray(0.07) gives
        // 0.07×255 = 17.85, which becomes (17,17,17).
        Put("BaseBrush", dark ? Gray(0.07) : Rgb(0.93, 0.93, 0.95));
        Put("SurfaceBrush", dark ? Gray(0.12) : Colors.White);
        // Alpha keeps the RGB and sets only opacity: 0.06×255 = 15.3 truncates to alpha 15.
        Put("StrokeBrush", dark ? Alpha(Colors.White, 0.06) : Alpha(Colors.Black, 0.06));
        Put("TextBrush", dark ? Color.FromRgb(242, 242, 247) : Color.FromRgb(28, 28, 30));
        Put("SecondaryBrush", dark ? Color.FromRgb(152, 152, 159) : Color.FromRgb(134, 134, 139));
        Put("TertiaryBrush", dark ? Color.FromRgb(90, 90, 96) : Color.FromRgb(184, 184, 190));
        Put("AccentBrush", dark ? Color.FromRgb(10, 132, 255) : Color.FromRgb(0, 122, 255));
        Put("AccentSoftBrush", dark ? Alpha(Color.FromRgb(10, 132, 255), 0.28) : Color.FromRgb(198, 219, 253));
        Put("AccentFaintBrush", dark ? Alpha(Color.FromRgb(10, 132, 255), 0.14) : Alpha(Color.FromRgb(0, 122, 255), 0.10));
        Put("HoverBrush", dark ? Alpha(Colors.White, 0.06) : Alpha(Colors.Black, 0.04));
        Put("ChipBrush", dark ? Alpha(Colors.White, 0.10) : Alpha(Colors.Black, 0.07));
        Put("PadBrush", dark ? Alpha(Colors.White, 0.07) : Alpha(Colors.Black, 0.05));
        Put("PurpleBrush", dark ? Color.FromRgb(191, 90, 242) : Color.FromRgb(175, 82, 222));
        Put("OrangeBrush", dark ? Color.FromRgb(255, 159, 10) : Color.FromRgb(240, 138, 0));
        Put("OrangeFaintBrush", dark ? Alpha(Color.FromRgb(255, 159, 10), 0.18) : Alpha(Color.FromRgb(240, 138, 0), 0.14));
        Put("RedBrush", dark ? Color.FromRgb(255, 69, 58) : Color.FromRgb(255, 59, 48));
        Put("GreenBrush", dark ? Color.FromRgb(48, 209, 88) : Color.FromRgb(40, 167, 69));
        Put("ButtonFillBrush", dark ? Color.FromRgb(242, 242, 247) : Color.FromRgb(28, 28, 30));
        Put("ButtonGlyphBrush", dark ? Color.FromRgb(28, 28, 30) : Colors.White);
        Put("WindowBrush", dark ? Gray(0.11) : Colors.White);        // 넓은 창 바탕 — 표면과 한 계열
        Put("HeaderBrush", dark ? Gray(0.145) : Rgb(0.969, 0.969, 0.976)); // 제목줄 — 떠 있음
        Put("TrayBrush", dark ? Gray(0.086) : Rgb(0.961, 0.961, 0.969)); // 재생줄 바탕
        Put("PadFillBrush", dark ? Rgb(0.173, 0.173, 0.188) : Colors.White); // 사운드 패드 — 신버전 macOS 라이브러리 카드처럼 가볍게 떠 있게
        Put("HairlineBrush", dark ? Alpha(Colors.White, 0.08) : Alpha(Colors.Black, 0.09)); // 줄무늬
        Put("ZebraBrush", dark ? Alpha(Colors.White, 0.035) : Alpha(Colors.Black, 0.025));
        Put("MenuBrush", dark ? Gray(0.165) : Colors.White); // 팝업 메뉴(⋯) — 창부터 한 톤 떠 있게
        Put("MenuStrokeBrush", dark ? Alpha(Colors.White, 0.10) : Alpha(Colors.Black, 0.10));
        Put("MenuHoverBrush", dark ? Alpha(Colors.White, 0.09) : Alpha(Colors.Black, 0.06));

        // 제목줄도 같이 — 안 그러면 어두운 창에 흰 바가 뜬다
        foreach (Window w in Application.Current.Windows) DarkTitleBar(w, dark);
    }

    /// <summary>
    /// Sets the window's dark-mode flag and matches its caption colour to the window body. It is
    /// called for every window in Apply, and callers can also use it on its own for a single
    /// window.
    /// </summary>
    public static void DarkTitleBar(Window w, bool dark)
    {
        var hwnd = new WindowInteropHelper(w).Handle;
        // A window that has not been shown yet has no handle, so it is skipped and stays unchanged
        // until this runs again for it.
        if (hwnd == IntPtr.Zero) return;
        var on = dark ? 1 : 0;
        // The returned HRESULT is ignored, so a system that rejects the attribute simply keeps its
        // default bar.
        DwmSetWindowAttribute(hwnd, 20 /*DWMWA_USE_IMMERSIVE_DARK_MODE*/, ref on, sizeof(int));

        // 제목줄을 창 몸통과 같은 빛으로 — 흰 창에 어두운 제목줄이 뜨는 일이 없게
        var back = w is MainWindow && App.Ui?.Console == true ? MonitorColors.For(Current).Bg
                 : w is MainWindow && App.Ui?.Unified == true ? ColorOf("HeaderBrush")
                 : (w.Background as SolidColorBrush)?.Color;
        // Only a fully opaque colour is sent. A partly transparent colour, or a null from a
        // non-solid background, leaves the caption colour as it is.
        if (back is { A: 255 } c)
        {
            // For example, R=255, G=128, B=0 packs to 0x0080FF.
            var colorref = c.R | (c.G << 8) | (c.B << 16);   // BGR 순서(COLORREF)
            DwmSetWindowAttribute(hwnd, DwmCaptionColor, ref colorref, sizeof(int));
        }
    }

    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];
    /// <summary>
    /// Throws if the key is missing or holds a brush that is not solid.
    /// </summary>
    public static Color ColorOf(string key) => ((SolidColorBrush)Application.Current.Resources[key]).Color;
    private static Color Gray(double v) => Rgb(v, v, v);
    private static Color Rgb(double r, double g, double b) => Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    private static Color Alpha(Color c, double a) => Color.FromArgb((byte)(a * 255), c.R, c.G, c.B);
    /// <summary>
    /// Returns the same brush so the call can be used inline.
    /// </summary>
    private static Brush Freeze(Brush b) { b.Freeze(); return b; }
}
