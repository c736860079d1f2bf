/*
 * Contract for a progress display that a long task drives: a title, two text lines, a maximum and
 * current value, cancellation through a shared token source, and closing.
 */
using System.Threading;

namespace drarenix.Tools;

public interface IProgressHandler
{
    CancellationTokenSource CancelTokens { get; set; }
    bool IsCancelled { get; }
    void SetTitle(string text);
    void UpdateText1(string text1);
    void UpdateText2(string text2);
    void Canceltask();
    void SetMaxValue(double value);
    void CloseProgress();
    void AddValue(double amt = 1d);
    void SetValue(double value, bool ispercentage);
}
