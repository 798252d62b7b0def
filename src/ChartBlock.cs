using System.Globalization;
using System.Text.Json;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Sailor.AI.EmbeddedChat;

/// <summary>
/// <para>Renders a single <c>```chart</c> fenced-code block from an assistant message as a
/// live interactive chart. The component is a thin adapter: it turns the block's JSON
/// into a chart options object, hands it to <c>sailorCharts.render()</c> after a render,
/// and skips the call when the JSON is unchanged. The chart is destroyed when the
/// component is disposed.</para>
/// <para>Two JSON shapes are accepted:</para>
/// <list type="bullet">
///   <item><description><b>Current shape</b>:
///   <c>{ "type": "line"|"bar"|"column"|"area"|"scatter", "series": [{ name, data }],
///   "categories"?, "title"?, "xAxisType"?, "xAxisLabel"?, "yAxisLabel"?, "stacked"?,
///   "horizontal"? }</c> for the axed types;
///   <c>{ "type": "pie"|"donut", "labels": string[], "values": number[] }</c>
///   (or single-series fallback) for ring shapes; and
///   <c>{ "type": "radar", "categories": string[], "series": [{ name,
///   data: number[] }] }</c> for the spider chart.</description></item>
///   <item><description><b>Legacy fallback</b>:
///   <c>{ "series": [{ "label": "...", "points": [{ capturedAt,
///   numericValue? }] }] }</c>, or a flat <c>"series"</c> points array with a root
///   <c>"label"</c>.</description></item>
/// </list>
/// <para>Empty or unusable data renders a small placeholder message rather
/// than throwing.</para>
/// </summary>
public class ChartBlock : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Element id of the chart div passed to <c>sailorCharts.render()</c>.
    /// Random-per-instance so two charts that share the same JSON payload
    /// still get independent chart instances.
    /// </summary>
    private readonly string _chartId = $"sm-chart-{Guid.NewGuid():N}";

    /// <summary>
    /// Raw JSON payload of a captured <c>```chart</c> fenced block. The root
    /// must be an object, either in the current <c>"type"</c>-discriminated
    /// shape or in the legacy <c>{ "series": [...] }</c> shape.
    /// </summary>
    [Parameter, EditorRequired]
    public string Json { get; set; } = "";

    /// <summary>
    /// Format used for the tooltip's x value on datetime axes.
    /// </summary>
    [Parameter]
    public string DateTimeFormat { get; set; } = "dd/MM/yyyy hh:mm TT";

    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// When set, the placeholder replaces the chart div, so no element with _chartId exists in the
    /// DOM.
    /// </summary>
    private string? _renderError;

    /// <summary>
    /// Last JSON we handed off to the browser-side renderer. Skips a re-render
    /// when the host re-passes the same JSON on <c>StateHasChanged</c>.
    /// </summary>
    private string? _renderedJson;

    /// <summary>
    /// Shapes whose root <c>type</c> discriminates the new top-level
    /// contract. <c>line</c>/<c>bar</c> require <c>series[].data</c>
    /// arrays; <c>pie</c>/<c>donut</c> read top-level <c>labels</c> +
    /// <c>values</c>; <c>radar</c> reads <c>categories</c> + named series.
    /// </summary>
    private static readonly HashSet<string> NewShapeChartTypes =
        new(StringComparer.OrdinalIgnoreCase) { "line", "bar", "column", "area", "pie", "donut", "scatter", "radar" };

    /// <summary>
    /// Null members are dropped, so optional blocks left null (title, yaxis, plotOptions, tooltip,
    /// axis titles) are omitted rather than sent as null. The ignore condition applies only to
    /// properties, so null points inside series data arrays are still written as gaps.
    /// </summary>
    private static readonly JsonSerializerOptions _apexJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Label options for datetime x axes, shared by the current
    /// and legacy builders: overlapping labels stay visible and each time
    /// unit gets its own formatter.</summary>
    private static object DateTimeAxisLabels() =>
        new
        {
            hideOverlappingLabels = false,
            datetimeFormatter = new { year = "yyyy", month = "MMM 'yy", day = "dd/MM", hour = "hh:mm TT", minute = "hh:mm TT" }
        };

    /// <summary>
    /// Sequence numbers are fixed per source position and distinct across both branches so the diff
    /// can tell the placeholder from the chart div.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sm-chartblock-host");

        if (_renderError is not null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "text-muted small p-2 border rounded");
            builder.AddMarkupContent(4, "<i class=\"bi bi-bar-chart-line me-1\"></i>");
            builder.AddContent(5, _renderError);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "id", _chartId);
            builder.AddAttribute(8, "class", "sm-chartblock");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Skip re-renders that carry the same JSON we already rendered;
        // without this guard the chart would be rebuilt on every render.
        if (_renderedJson == Json) return;
        // Recorded before the await on purpose: StateHasChanged inside RenderChartAsync triggers
        // another render and another OnAfterRenderAsync, which must hit the guard above instead of
        // rendering the same JSON again. A null Json on first render equals the initial null and
        // draws nothing.
        _renderedJson = Json;

        await RenderChartAsync();
    }

    /// <summary>
    /// Parse the captured JSON, build the chart options, and hand them off
    /// to <c>sailorCharts.render()</c>; on invalid data the chart is
    /// destroyed and the error message is shown instead.
    /// </summary>
    private async Task RenderChartAsync()
    {
        var options = BuildOptions(Json, DateTimeFormat, out var error);
        if (error is not null)
        {
            // Setting the error removes the chart div on the next render, so the browser-side
            // instance for _chartId is destroyed first; a destroy failure is ignored because the
            // placeholder is shown anyway.
            _renderError = error;
            try
            {
                await JS.InvokeVoidAsync("sailorCharts.destroy", _chartId);
            }
            catch (JSDisconnectedException) { /* circuit gone */ }
            catch (JSException) { /* harmless */ }
            StateHasChanged();
            return;
        }

        // Clear the placeholder and re-render so the div carrying _chartId is back in the DOM
        // before sailorCharts.render looks it up; the render this queues returns early through the
        // _renderedJson guard.
        _renderError = null;
        StateHasChanged();
        try
        {
            var optionsJson = JsonSerializer.Serialize(options, _apexJson);
            await JS.InvokeVoidAsync("sailorCharts.render", _chartId, optionsJson);
        }
        catch (JSDisconnectedException) { /* circuit gone */ }
        catch (TaskCanceledException) { /* circuit gone */ }
        catch (JSException ex)
        {
            // _renderedJson stays at the failed JSON, so the same payload is not retried until
            // Json changes.
            _renderError = $"Chart render failed: {ex.Message}";
            StateHasChanged();
        }
    }

    /// <summary>
    /// Builds the chart options object for <paramref name="json"/>. Returns
    /// <c>null</c> and sets <paramref name="error"/> when the JSON can't form
    /// a chart.
    /// </summary>
    internal static object? BuildOptions(string json, string dateTimeFormat, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "Chart data unavailable (empty block).";
            return null;
        }

        JsonElement root;
        try
        {
            // The parser's message is included in the placeholder text shown to the user. The root
            // is cloned so the document, and its pooled buffers, can be disposed at once.
            using var document = JsonDocument.Parse(json);
            root = document.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            error = $"Chart data unavailable (invalid JSON: {ex.Message}).";
            return null;
        }

        // Arrays and scalars are valid JSON but cannot carry either shape.
        if (root.ValueKind != JsonValueKind.Object)
        {
            error = "Chart data unavailable (expected an object at the root).";
            return null;
        }

        if (root.TryGetProperty("type", out var typeEl)
            && typeEl.ValueKind == JsonValueKind.String)
        {
            var type = typeEl.GetString();
            // The set lookup ignores case and the type is lowercased here, so the builders'
            // exact-string switches see "line" for "Line". Unknown or non-string types fall
            // through to the legacy reader.
            if (type is not null && NewShapeChartTypes.Contains(type))
                return BuildNewShape(root, type.ToLowerInvariant(), dateTimeFormat, out error);
        }

        // Legacy fallback — the { "series": [ { label, points } ] } shape
        // lands here and is drawn as a datetime line chart.
        return BuildLegacyTimeSeries(root, dateTimeFormat, out error);
    }

    // ---------- New-contract discriminated shapes --------------------

    /// <summary>
    /// Top-level shape discriminator. Each shape reads its own property set
    /// and emits the corresponding chart options object.
    /// </summary>
    private static object? BuildNewShape(JsonElement root, string type, string dateTimeFormat, out string? error)
    {
        error = null;
        var title = root.TryGetProperty("title", out var titleEl) && titleEl.ValueKind == JsonValueKind.String
            ? titleEl.GetString() : null;

        // The default arm receives only line, bar, column, area and scatter, since the set check
        // in BuildOptions has already filtered the type.
        return type switch
        {
            "pie" or "donut" => BuildPie(root, type, title, out error),
            "radar" => BuildRadar(root, title, out error),
            _ => BuildXyChart(root, type, title, dateTimeFormat, out error),
        };
    }

    /// <summary>
    /// Cartesian chart (line / bar / column / area / scatter).
    /// <c>"column"</c> is drawn as a vertical bar chart, <c>"bar"</c> as a
    /// horizontal one (other types may opt in via <c>"horizontal"</c>).
    /// The x axis is <c>category</c> by default, or <c>datetime</c> /
    /// <c>numeric</c> via <c>"xAxisType"</c>. Stacking is opt-in via the
    /// <c>"stacked"</c> root flag.
    /// </summary>
    private static object? BuildXyChart(JsonElement root, string type, string? title, string dateTimeFormat, out string? error)
    {
        error = null;
        if (!root.TryGetProperty("series", out var seriesEl) || seriesEl.ValueKind != JsonValueKind.Array)
        {
            error = "Chart data unavailable (missing `series` array).";
            return null;
        }

        var series = new List<object>();
        foreach (var s in seriesEl.EnumerateArray())
        {
            // Non-object entries and entries without a data array are dropped; a missing or
            // non-string name becomes "".
            if (s.ValueKind != JsonValueKind.Object) continue;
            var name = s.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
            if (s.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                series.Add(new { name, data = ReadSeriesData(data) });
        }

        // A series with an empty data array still counts; this fires only when no object entry
        // carries a data array.
        if (series.Count == 0)
        {
            error = "No series with data in the chart.";
            return null;
        }

        // Compared case-sensitively: any value other than "datetime" or "numeric" yields a
        // category axis, but categories are read only when xAxisType is absent or exactly
        // "category".
        var xAxisTypeStr = root.TryGetProperty("xAxisType", out var xat) && xat.ValueKind == JsonValueKind.String
            ? xat.GetString() : "category";
        var chartType = type switch
        {
            "column" => "bar",
            "scatter" => "scatter",
            "area" => "area",
            "bar" => "bar",
            _ => "line",
        };
        // "bar" is always horizontal. The flag only takes effect for bar and column, because
        // plotOptions is built only for those.
        var horizontal = type == "bar" || (root.TryGetProperty("horizontal", out var hir) && hir.ValueKind == JsonValueKind.True);
        var stacked = root.TryGetProperty("stacked", out var stk) && stk.ValueKind == JsonValueKind.True;
        // Non-string categories keep their raw JSON text, so 5 becomes "5".
        var categories = xAxisTypeStr == "category" && root.TryGetProperty("categories", out var catsEl) && catsEl.ValueKind == JsonValueKind.Array
            ? catsEl.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ToString()).ToArray()
            : null;

        var xAxisLabel = root.TryGetProperty("xAxisLabel", out var xl) && xl.ValueKind == JsonValueKind.String ? xl.GetString() : null;
        var yAxisLabel = root.TryGetProperty("yAxisLabel", out var yl) && yl.ValueKind == JsonValueKind.String ? yl.GetString() : null;

        var xAxisLabelOpts = xAxisTypeStr switch
        {
            "datetime" => (object)new
            {
                type = "datetime",
                labels = DateTimeAxisLabels(),
                title = xAxisLabel is null ? null : new { text = xAxisLabel }
            },
            "numeric" => new
            {
                type = "numeric",
                title = xAxisLabel is null ? null : new { text = xAxisLabel }
            },
            _ => new
            {
                type = "category",
                categories,
                title = xAxisLabel is null ? null : new { text = xAxisLabel }
            },
        };

        return new
        {
            chart = new { type = chartType, height = 320, width = "100%", toolbar = new { show = false }, zoom = new { enabled = false }, stacked },
            title = title is null ? null : new { text = title, align = "left" },
            stroke = new
            {
                curve = type is "area" or "line" ? "smooth" : "straight",
                width = type is "line" or "area" ? 2 : 1
            },
            markers = new { size = type is "line" or "area" ? 4 : 0 },
            dataLabels = new { enabled = false },
            xaxis = xAxisLabelOpts,
            yaxis = yAxisLabel is null ? null : new { title = new { text = yAxisLabel } },
            plotOptions = (type == "bar" || type == "column") ? new { bar = new { horizontal, borderRadius = 2 } } : null,
            tooltip = xAxisTypeStr == "datetime" ? new { x = new { format = dateTimeFormat } } : null,
            legend = new { show = series.Count > 1, position = "bottom" },
            series
        };
    }

    /// <summary>
    /// Ring chart. Reads top-level <c>labels</c> + <c>values</c>; when
    /// they are not both provided, falls back to the first series'
    /// <c>data</c> array and the top-level <c>categories</c> as labels.
    /// Missing labels are numbered <c>#1</c>, <c>#2</c>, ….
    /// </summary>
    private static object? BuildPie(JsonElement root, string type, string? title, out string? error)
    {
        error = null;
        double[]? values = null;
        string[]? labels = null;

        // Top-level labels are taken only together with values. Labels without values are ignored
        // and both come from the series/categories fallback.
        if (root.TryGetProperty("labels", out var labelsEl) && labelsEl.ValueKind == JsonValueKind.Array
            && root.TryGetProperty("values", out var valuesEl) && valuesEl.ValueKind == JsonValueKind.Array)
        {
            labels = labelsEl.EnumerateArray()
                .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ToString())
                .ToArray();
            values = valuesEl.EnumerateArray().Select(ReadNumberOrZero).ToArray();
        }

        if (values is null || labels is null)
        {
            if (root.TryGetProperty("series", out var seriesEl) && seriesEl.ValueKind == JsonValueKind.Array)
            {
                // Only the first object series that has a data array is used; later series are
                // ignored.
                foreach (var s in seriesEl.EnumerateArray())
                {
                    if (s.ValueKind != JsonValueKind.Object) continue;
                    if (s.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Array)
                    {
                        values = dataEl.EnumerateArray().Select(ReadNumberOrZero).ToArray();
                        break;
                    }
                }
                if (labels is null && root.TryGetProperty("categories", out var fCatsEl) && fCatsEl.ValueKind == JsonValueKind.Array)
                {
                    labels = fCatsEl.EnumerateArray()
                        .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ToString())
                        .ToArray();
                }
            }
        }

        if (values is null || values.Length == 0)
        {
            error = "Chart data unavailable (pie/donut needs `labels` + `values`).";
            return null;
        }

        // Only a missing or empty labels array is replaced: three values give "#1", "#2", "#3".
        // Label and value counts are not otherwise matched.
        if (labels is null || labels.Length == 0)
            labels = Enumerable.Range(1, values.Length).Select(i => $"#{i}").ToArray();

        return new
        {
            chart = new { type, height = 320, width = "100%", toolbar = new { show = false }, zoom = new { enabled = false } },
            title = title is null ? null : new { text = title, align = "left" },
            labels,
            series = values,
            legend = new { position = "right" },
            dataLabels = new { enabled = true }
        };
    }

    /// <summary>
    /// Spider chart. Combines <c>categories</c> (top-level axis labels) with
    /// per-series <c>data</c> arrays.
    /// </summary>
    private static object? BuildRadar(JsonElement root, string? title, out string? error)
    {
        error = null;
        if (!root.TryGetProperty("series", out var seriesEl) || seriesEl.ValueKind != JsonValueKind.Array)
        {
            error = "Chart data unavailable (radar needs `series`).";
            return null;
        }

        var series = new List<object>();
        foreach (var s in seriesEl.EnumerateArray())
        {
            if (s.ValueKind != JsonValueKind.Object) continue;
            var name = s.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
            if (s.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                series.Add(new { name, data = data.EnumerateArray().Select(ReadNumberOrZero).ToArray() });
        }

        if (series.Count == 0)
        {
            error = "No series with data for radar chart.";
            return null;
        }

        // Missing categories give an empty array rather than null, so xaxis.categories is always
        // written.
        var categories = root.TryGetProperty("categories", out var catsEl) && catsEl.ValueKind == JsonValueKind.Array
            ? catsEl.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ToString()).ToArray()
            : Array.Empty<string>();

        return new
        {
            chart = new { type = "radar", height = 360, width = "100%", toolbar = new { show = false }, zoom = new { enabled = false } },
            title = title is null ? null : new { text = title, align = "left" },
            xaxis = new { categories },
            series,
            legend = new { show = series.Count > 1, position = "bottom" }
        };
    }

    /// <summary>
    /// Reads a cartesian series' data array. Supports bare numbers,
    /// <c>null</c>, <c>[x, y]</c> tuples (first two slots kept; strings carry
    /// through unchanged) and <c>{ x, y }</c> objects, which become the same
    /// two-slot tuple. Other element kinds are skipped.
    /// </summary>
    private static object[] ReadSeriesData(JsonElement arr)
    {
        var data = new List<object?>(arr.GetArrayLength());
        foreach (var p in arr.EnumerateArray())
        {
            switch (p.ValueKind)
            {
                case JsonValueKind.Number:
                    // A number that TryGetDouble rejects is stored as 0.
                    data.Add(p.TryGetDouble(out var d) ? d : 0);
                    break;
                case JsonValueKind.Null:
                    // Null is kept so the chart shows a gap at that position instead of dropping
                    // the point.
                    data.Add(null);
                    break;
                case JsonValueKind.Array:
                    // Every tuple is exactly two slots: [5] becomes [5, null], and elements past
                    // the second are dropped.
                    var pair = new object?[] { null, null };
                    var idx = 0;
                    foreach (var pe in p.EnumerateArray())
                    {
                        if (idx >= 2) break;
                        pair[idx++] = pe.ValueKind switch
                        {
                            JsonValueKind.Number => pe.TryGetDouble(out var dv) ? dv : 0,
                            JsonValueKind.String => pe.GetString(),
                            JsonValueKind.Null => null,
                            _ => pe.ToString(),
                        };
                    }
                    data.Add(pair);
                    break;
                // Objects need both x and y or are skipped, which shifts later points left. A
                // non-number y becomes null. Top-level strings and booleans fall outside every
                // case and are skipped as well.
                case JsonValueKind.Object:
                    // Allow [{x, y}, ...] pairs too; wraps the same as the
                    // [x,y] tuple branch.
                    if (p.TryGetProperty("x", out var xEl)
                        && p.TryGetProperty("y", out var yEl))
                    {
                        data.Add(new object?[]
                        {
                            xEl.ValueKind == JsonValueKind.Number && xEl.TryGetDouble(out var xd) ? xd
                                : xEl.GetString() ?? xEl.ToString(),
                            yEl.ValueKind == JsonValueKind.Number && yEl.TryGetDouble(out var yd) ? yd : null
                        });
                    }
                    break;
            }
        }
        return data.ToArray();
    }

    /// <summary>
    /// Reads a numeric element into a non-nullable <see cref="double"/>;
    /// <c>0</c> on non-number / null. Used for the ring and radar values.
    /// </summary>
    private static double ReadNumberOrZero(JsonElement el) =>
        el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d) ? d : 0;

    /// <summary>
    /// Legacy time-series adapter. Accepts <c>{ "series": [ { "label": "...",
    /// "points": [ { capturedAt, numericValue? } ] } ] }</c>, or a flat
    /// <c>"series"</c> points array with an optional root <c>"label"</c>,
    /// and draws it as a datetime line chart.
    /// </summary>
    private static object? BuildLegacyTimeSeries(JsonElement root, string dateTimeFormat, out string? error)
    {
        error = null;
        var series = new List<object>();

        // The nested shape is chosen from the first element alone. A later element that is not an
        // object is skipped, and one without points gives an empty series. An empty series array
        // fails this test and falls through to the flat branch.
        if (root.TryGetProperty("series", out var seriesEl)
            && seriesEl.ValueKind == JsonValueKind.Array
            && seriesEl.GetArrayLength() > 0
            && seriesEl[0].ValueKind == JsonValueKind.Object
            && seriesEl[0].TryGetProperty("points", out _))
        {
            foreach (var s in seriesEl.EnumerateArray())
            {
                if (s.ValueKind != JsonValueKind.Object) continue;
                // A missing or non-string label falls back to the default name.
                var label = s.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString()! : "(unnamed)";
                series.Add(new { name = label, data = ExtractPoints(s.TryGetProperty("points", out var points) ? points : default) });
            }
        }
        else if (root.TryGetProperty("series", out var flatSeriesEl)
                 && flatSeriesEl.ValueKind == JsonValueKind.Array)
        {
            var label = root.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString()! : "";
            // With an empty root series array this adds one series with no points, which the
            // emptiness check below turns into the "no data" message.
            series.Add(new { name = label, data = ExtractPoints(flatSeriesEl) });
        }
        else
        {
            error = "Chart data unavailable (missing `series` array).";
            return null;
        }

        // Some empty series are allowed; the error is raised only when every series has no points.
        if (series.Count == 0 || series.All(IsEmptySeries))
        {
            error = "No data in the requested window.";
            return null;
        }

        return new
        {
            chart = new
            {
                type = "line",
                height = 300,
                width = "100%",
                toolbar = new { show = false },
                zoom = new { enabled = false }
            },
            stroke = new { curve = "smooth", width = 2 },
            markers = new { size = 4 },
            dataLabels = new { enabled = false },
            xaxis = new
            {
                type = "datetime",
                labels = DateTimeAxisLabels()
            },
            tooltip = new { x = new { format = dateTimeFormat } },
            legend = new { show = series.Count > 1 },
            series
        };
    }

    /// <summary>
    /// Walks a legacy <c>points</c> array and emits <c>[[ts,
    /// nullable-numericValue], ...]</c> pairs, with the timestamp in Unix
    /// milliseconds (UTC). Skips malformed points (not an object or no
    /// parseable timestamp).
    /// </summary>
    internal static List<object[]> ExtractPoints(JsonElement points)
    {
        var pts = new List<object[]>();
        if (points.ValueKind != JsonValueKind.Array) return pts;

        foreach (var p in points.EnumerateArray())
        {
            if (p.ValueKind != JsonValueKind.Object) continue;

            var capturedAt = p.TryGetProperty("capturedAt", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString() : null;

            if (string.IsNullOrEmpty(capturedAt)) continue;
            // Strings without an offset are read as UTC, and ones with an offset are shifted to
            // UTC; a "+02:00" stamp moves two hours back. The result has Kind Utc, which lets the
            // zero-offset DateTimeOffset below be built.
            if (!DateTime.TryParse(capturedAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt)) continue;

            // Optional explicit numeric — stays null when absent.
            double? numeric = null;
            if (p.TryGetProperty("numericValue", out var nv)
                && nv.ValueKind == JsonValueKind.Number
                && nv.TryGetDouble(out var numericDouble))
            {
                numeric = numericDouble;
            }

            var ms = new DateTimeOffset(dt, TimeSpan.Zero).ToUnixTimeMilliseconds();
            // The point is kept even without numericValue; the null value shows as a gap at that
            // timestamp.
            pts.Add(new object[] { ms, numeric });
        }
        return pts;
    }

    /// <summary>
    /// True when a legacy series has no <c>data</c> list of points from
    /// <see cref="ExtractPoints"/> or that list is empty.
    /// </summary>
    private static bool IsEmptySeries(dynamic s) =>
        s?.data is not IEnumerable<object[]> data || !data.Any();

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Called regardless of whether a chart was ever rendered or already destroyed on the
            // error path.
            await JS.InvokeVoidAsync("sailorCharts.destroy", _chartId);
        }
        catch
        {
            // Circuit already gone or module unavailable — nothing to clean up.
        }
    }
}
