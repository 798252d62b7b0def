using System;
using Sailor.AI.EmbeddedChat.Contracts.Chat;

namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// v0.4 token-usage snapshot. Emitted by the host's token-tally strategy via the
/// <c>sailor.on_tokens</c> shell command (chat-shell.js); folded here so the UI can
/// render the context count and (when the host supplies pricing) an estimated cost.
/// </summary>
public sealed record TokenUsageSnapshot(
    int ContextTokens,
    int CumulativeInputTokens,
    int CumulativeOutputTokens,
    int CumulativeCachedTokens,
    int Iterations)
{
    /// <summary>The all-zero snapshot — the initial/resumed/new-chat baseline.</summary>
    public static readonly TokenUsageSnapshot Empty = new(0, 0, 0, 0, 0);

    /// <summary>
    /// Fold one iteration's usage into a NEW cumulative snapshot — pure (no mutation; the
    /// snapshot is a record), the one place the cumulative fold lives. Context tokens are
    /// REPLACED by the latest iteration's <c>in</c> (the context the model just saw —
    /// "Context N", the native find, not a cumulative); input/output/cached totals are SUMMED
    /// across iterations for the cost line, with <c>iterations</c> counted. Cached tokens are
    /// the provider-reported cache-read subset of <paramref name="iterIn"/> (0 ≤ cached ≤ in);
    /// the cost estimate prices them at the cache-read tier.
    /// </summary>
    /// <param name="iterIn">This iteration's input tokens (becomes the new context count).</param>
    /// <param name="iterOut">This iteration's output tokens (added to the cumulative total).</param>
    /// <param name="iterCached">This iteration's cache-read tokens (subset of <paramref name="iterIn"/>, added to the cumulative cached total).</param>
    public TokenUsageSnapshot Accumulate(int iterIn, int iterOut, int iterCached) => new(
        ContextTokens: iterIn,
        CumulativeInputTokens: CumulativeInputTokens + iterIn,
        CumulativeOutputTokens: CumulativeOutputTokens + iterOut,
        CumulativeCachedTokens: CumulativeCachedTokens + iterCached,
        Iterations: Iterations + 1);

    /// <summary>
    /// ESTIMATED USD cost over the CUMULATIVE usage under the host-supplied
    /// <paramref name="pricing"/> — <c>[uncached-portion × uncached rate] + [cached × cache-read rate] + [output × output rate]</c> per million (the three-tier split). Null pricing
    /// → <c>0</c> (the consumer renders nothing; we don't bill). Preview semantics — the host's
    /// ledger remains the only authority (tools.md "Token pricing &amp; cost estimation (preview)").
    /// </summary>
    public decimal EstimateCostUsd(ModelPricingDto pricing)
    {
        // With no pricing the estimate is 0 rather than an error.
        if (pricing is null) return 0m;
        // Cached tokens are a subset of input. The clamp keeps the uncached part at 0 if the
        // cached total ever exceeds input, so it never produces a negative charge.
        var uncachedIn = Math.Max(0, CumulativeInputTokens - CumulativeCachedTokens);
        // Dividing by a decimal literal makes the arithmetic decimal, so counts under a million
        // keep their fraction instead of truncating. For example, 1,500,000 in, 500,000 cached and
        // 200,000 out at 3 / 0.30 / 15 per million gives 3.00 + 0.15 + 3.00 = 6.15.
        var uncachedCost = uncachedIn / 1_000_000m * pricing.UncachedInputPerMillion;
        var cachedCost = CumulativeCachedTokens / 1_000_000m * pricing.CachedInputPerMillion;
        var outCost = CumulativeOutputTokens / 1_000_000m * pricing.OutputPerMillion;
        return uncachedCost + cachedCost + outCost;
    }

    /// <summary>
    /// ESTIMATED USD cost of ONE iteration under <paramref name="pricing"/> (null → 0) — the
    /// transcript's per-turn estimate (tools.md "Per-turn cost
    /// chip"). Same three-tier formula as the cumulative <see cref="EstimateCostUsd"/>,
    /// applied to the iteration's own in/out/cached counts, so the per-turn chips SUM to
    /// (≈) the footer's cumulative. PREVIEW semantics — the host's ledger stays the only
    /// authority.
    /// </summary>
    public static decimal EstimateIterationCostUsd(int iterIn, int iterOut, int iterCached, ModelPricingDto pricing)
    {
        if (pricing is null) return 0m;
        // The clamp applies per iteration. If one iteration reports more cached than input, the
        // per-turn chips can sum above the cumulative figure, which clamps only the totals.
        var uncachedIn = Math.Max(0, iterIn - iterCached);
        // For example, 10,000 in with 8,000 cached and 500 out at 3 / 0.30 / 15 gives 0.006 +
        // 0.0024 + 0.0075 = 0.0159.
        return uncachedIn / 1_000_000m * pricing.UncachedInputPerMillion
             + iterCached / 1_000_000m * pricing.CachedInputPerMillion
             + iterOut / 1_000_000m * pricing.OutputPerMillion;
    }
}
