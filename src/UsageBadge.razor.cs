using Microsoft.AspNetCore.Components;
using Sailor.AI.EmbeddedChat.Contracts.Chat;

namespace Sailor.AI.EmbeddedChat;

public partial class UsageBadge
{
    /// <summary>
    /// Rendering is skipped until Iterations is above zero, so the default empty snapshot shows
    /// nothing.
    /// </summary>
    [Parameter, EditorRequired]
    public TokenUsageSnapshot Usage { get; set; } = TokenUsageSnapshot.Empty;

    [Parameter]
    public string? Model { get; set; }

    /// <summary>
    /// Configured context window for the active model. When populated, the
    /// pill renders a percentage; otherwise it falls back to a plain token
    /// count without a denominator.
    /// </summary>
    [Parameter]
    public int? ContextWindow { get; set; }

    /// <summary>
    /// Optional per-model pricing (per 1M tokens) for the cumulative session
    /// total. Drives the <c>$X.XX</c> estimate in the pill; omit (and the
    /// estimate stays hidden).
    /// </summary>
    [Parameter]
    public ModelPricingDto? Pricing { get; set; }

    private string TooltipText()
    {
        var modelPrefix = string.IsNullOrEmpty(Model) ? "" : $"{Model} · ";
        // "is > 0" rejects both null and zero, so an unset or zero window never yields a divisor.
        var windowSuffix = (ContextWindow is > 0) ? $" / {ContextWindow:N0} window" : "";
        var costLine = Pricing is null ? "" : $"\nestimated cost {Usage.EstimateCostUsd(Pricing):C4} (uncached/cached/output billed separately)";
        return $"{modelPrefix}context {Usage.ContextTokens:N0}{windowSuffix}\n" +
               $"cumulative in {Usage.CumulativeInputTokens:N0} · out {Usage.CumulativeOutputTokens:N0} · cached {Usage.CumulativeCachedTokens:N0}\n" +
               $"{Usage.Iterations} provider call{(Usage.Iterations == 1 ? "" : "s")} this session" +
               costLine;
    }

    /// <summary>
    /// Tiny totals keep four decimals so a sub-cent session does not read as $0.00, e.g. 0.0042
    /// gives "$0.0042".
    /// </summary>
    private static string FormatCost(decimal usd)
    {
        if (usd < 0.01m) return $"${usd:0.0000}";
        if (usd < 1m) return $"${usd:0.000}";
        return $"${usd:0.00}";
    }

    private static string Compact(int n)
    {
        if (n >= 1_000_000) return $"{n / 1_000_000.0:0.0}M";
        // From 10,000 up, thousands round to whole k (12,345 gives "12k"); below that one decimal
        // is kept (1,234 gives "1.2k").
        if (n >= 10_000) return $"{n / 1_000.0:0}k";
        if (n >= 1_000) return $"{n / 1_000.0:0.0}k";
        return n.ToString();
    }

    /// <summary>
    /// 80% and above is danger, 50 to 79 is warn.
    /// </summary>
    private static string PctClass(int pct) => pct switch
    {
        >= 80 => "danger",
        >= 50 => "warn",
        _ => "ok"
    };
}
