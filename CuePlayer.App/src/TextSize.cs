using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using CuePlayer.Core;

namespace CuePlayer.App;

/// <summary>
/// Central text scaling. Elements keep their size at 100% in the Base property and take their
/// actual font size from a shared resource key, so one dictionary swap rescales every element that
/// uses the key.
/// </summary>
public static class TextSize
{
    public const double WindowBase = 12;
    public static readonly DependencyProperty BaseProperty =
        DependencyProperty.RegisterAttached("Base", typeof(double), typeof(TextSize),
            new PropertyMetadata(double.NaN));

    public static int Percent { get; private set; } = 100;
    public static double Factor => Percent / 100.0;
    public static event Action? Changed;

    // 100%의 글꼴이 있는 픽셀 크기들 — 키를 넉넉히 준비해 둔다.
    private static readonly SortedSet<double> sizes = new();
    // 창의 글씨 크기를 따라가는 일회용 텍스트(토스트). 창과 함께 사라진다.
    private static readonly ConditionalWeakTable<FrameworkElement, Action> tracked = new();
    private static ResourceDictionary? dict;

    /// <summary>
    /// Invariant culture keeps the decimal point fixed, so Key(12.5) is always "Fs12.5" whatever
    /// the user's locale.
    /// </summary>
    public static string Key(double size) => "Fs" + size.ToString(CultureInfo.InvariantCulture);
    public static double Px(double size) => TextScale.Size(size, Percent);   // SpSize 랑 같음
    public static double Len(double length) => TextScale.Length(length, Percent); // 너비·여백
    public static double Grow(double length) => TextScale.Grow(length, Percent); // 길이·이미지
    public static void Install(int percent = 100) { Percent = TextScale.Parse(percent); Swap(); }

    public static void Apply(int percent)
    {
        percent = TextScale.Parse(percent);
        // This returns early only after a dictionary exists, so the first Apply still builds one
        // even when the percent is unchanged.
        if (percent == Percent && dict != null) return;
        Percent = percent;
        Swap();
        Notify();
    }

    private static void Swap()
    {
        var app = Application.Current;
        if (app == null) return;
        // The keys are filled once: 6 to 40 in steps of 0.5, which is 69 sizes. Sizes added later
        // through Ensure stay in the set, so every rebuild includes them.
        if (sizes.Count == 0)
            for (var s = 6.0; s <= 40; s += 0.5) sizes.Add(s);
        var d = new ResourceDictionary();
        foreach (var s in sizes) d[Key(s)] = Px(s);
        var list = app.Resources.MergedDictionaries;
        // The old dictionary is replaced at its own index, which keeps its place among the merged
        // dictionaries. It is only appended when it is not in the list yet.
        var index = dict == null ? -1 : list.IndexOf(dict);
        if (index >= 0) list[index] = d; else list.Add(d);
        dict = d; // 이전 창이 붙잡고 있는 옛 사전을 풀어 준다
    }

    /// <summary>Fs(size)로 정한 키 — 새 크기면 여기서 추가한다.</summary>
    private static string Ensure(double size)
    {
        // Fs may run before Install, so Ensure builds the dictionary on demand.
        if (dict == null) Swap();
        var key = Key(size);
        if (dict != null && !dict.Contains(key))
        {
            // Recording the size here means the next Swap rebuilds it too. Otherwise elements
            // using this key would stop rescaling.
            sizes.Add(size);
            dict[key] = Px(size);
        }
        return key;
    }

    /// <summary>이 요소에 거는 글자 크기 — 100%일 때의 픽셀. 크기를 바꾸면 여기에 맞춘다.</summary>
    public static double GetBase(DependencyObject d) => (double)d.GetValue(BaseProperty);

    /// <summary>글자 크기를 창 설정에 맞춰 정한다 — 하드코딩하는 자리는 이것뿐.</summary>
    public static T Fs<T>(this T e, double size) where T : FrameworkElement
    {
        e.SetValue(BaseProperty, size);
        // A resource reference, not a fixed value, so replacing the dictionary updates this
        // element's font size live.
        e.SetResourceReference(TextElement.FontSizeProperty, Ensure(size));
        return e;
    }

    /// <summary>글꼴 크기를 명시하지 않고 창에서 물려받는 요소를 100%의 12px 기준에 맞춘다 —
    /// 창에 크기를 지정하면 픽셀이 굳어 설정을 따라가지 않으므로, 명시하지 않은 요소는 여기서
    /// 스타일러의 FontSize 를 갈음해 준다.</summary>
    public static void Inherit(FrameworkElement root)
    {
        // An element that already has a local FontSize is left alone.
        if (root.ReadLocalValue(TextElement.FontSizeProperty) != DependencyProperty.UnsetValue) return;
        root.Fs(WindowBase);
    }

    /// <summary>창과 함께 사라지는 일시적 인원소의 글씨 크기 설정을 따라간다 — 토스트 같은 경우.
    /// 창·지속 요소에는 Install 한 번으로 충분하니 등록하지 않는다.</summary>
    public static void Track(FrameworkElement e, Action changed)
    {
        // A weak table lets the element be collected along with its callback. A second call for
        // the same element replaces the earlier callback.
        tracked.AddOrUpdate(e, changed);
        // The callback runs once now so the element starts at the current percent.
        changed();
    }

    private static void Notify()
    {
        // Callbacks are copied to a list first so they can run against a fixed snapshot.
        foreach (var a in tracked.Select(p => p.Value).ToList()) a();
        Changed?.Invoke();
    }
}
