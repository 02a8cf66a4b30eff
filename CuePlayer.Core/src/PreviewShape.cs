/*
 * Holds a track's preview edit shape and resolves its fades against the span from Start to End, or
 * to the file end.
 */
namespace CuePlayer.Core;

public sealed record PreviewShape(double Start, double? End, double FadeIn, double FadeOut, double? LoopStart, double? LoopEnd)
{
    /// <summary>파일 끝 기준 해석된 페이드.</summary>
    public (double In, double Out) Fades(double fileLength) =>
        EditValues.FitFades(FadeIn, FadeOut, (End ?? (fileLength > 0 ? fileLength : double.PositiveInfinity)) - Start);
}
