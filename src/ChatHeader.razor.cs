/*
 * Renders the chat header: an editable title, a connection-status badge, a usage badge, an
 * optional thinking toggle, right-pane tab buttons, and an Archive or Restore button. The header
 * keeps only the rename draft itself. Everything else it shows comes in through parameters. Its
 * buttons raise callbacks carrying the requested change instead of altering that state, so the
 * look updates only once the parent passes new values back. Renaming runs StartEdit first; the
 * input's binder then updates _draftTitle on each keystroke, and Enter or blur goes through
 * CommitEdit, which raises OnRename only for a real change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sailor.AI.EmbeddedChat.Contracts.Chat;

namespace Sailor.AI.EmbeddedChat;

public class ChatHeader : ComponentBase
{
    [Parameter][EditorRequired] public string Title { get; set; } = "";
    /// <summary>
    /// Only <see cref="ChatStatus.Archived"/> renders Restore. Every other value, including
    /// <see cref="ChatStatus.Active"/>, renders Archive.
    /// </summary>
    [Parameter] public int Status { get; set; }
    /// <summary>
    /// Defaults to the empty snapshot, so the usage badge gets a non-null value when the parent
    /// omits this parameter.
    /// </summary>
    [Parameter] public TokenUsageSnapshot Usage { get; set; } = TokenUsageSnapshot.Empty;
    /// <summary>
    /// Decides only which tab button is drawn filled; the header itself never changes it.
    /// </summary>
    [Parameter] public RightPaneTab ActiveRightPaneTab { get; set; }
    [Parameter] public string? Model { get; set; }

    /// <summary>Context window for <see cref="Model"/>, passed on to the usage badge.</summary>
    [Parameter] public int? ContextWindow { get; set; }

    /// <summary>Pricing for <see cref="Model"/>, passed on to the usage badge.</summary>
    [Parameter] public ModelPricingDto? Pricing { get; set; }

    /// <summary>Health of the streaming connection — shown as a dot + label in the header.</summary>
    [Parameter] public ChatConnectionStatus Connection { get; set; }

    [Parameter] public EventCallback<string> OnRename { get; set; }
    [Parameter] public EventCallback OnArchive { get; set; }
    [Parameter] public EventCallback OnRestore { get; set; }
    [Parameter] public EventCallback<RightPaneTab> OnSelectRightPaneTab { get; set; }

    /// <summary>Controls whether the right-pane tab buttons are rendered.</summary>
    [Parameter] public bool ShowRightPaneTabs { get; set; } = true;

    /// <summary>Whether the model's reasoning/thinking is shown.</summary>
    [Parameter] public bool ShowReasoning { get; set; }

    /// <summary>Fires with the desired setting when thinking is toggled from the header.</summary>
    [Parameter] public EventCallback<bool> OnToggleShowReasoning { get; set; }

    /// <summary>Controls whether the Thinking toggle is rendered.</summary>
    [Parameter] public bool ShowReasoningToggle { get; set; } = true;

    /// <summary>
    /// _editing picks between the input and the heading; _draftTitle holds the text typed so far
    /// and is reseeded from Title each time editing starts.
    /// </summary>
    private bool _editing;
    private string _draftTitle = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tl-header");

        if (_editing)
        {
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "class", "tl-header-title-edit");
            // Blur commits just as Enter does, so clicking away saves the draft.
            builder.AddAttribute(4, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CommitEdit));
            builder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
            // Added without a value, so it renders as a bare boolean attribute.
            builder.AddAttribute(6, "autofocus");
            builder.AddAttribute(7, "value", BindConverter.FormatValue(_draftTitle));
            // The binder writes each keystroke into _draftTitle, and SetUpdatesAttributeName marks
            // value as changed by this event, so the renderer keeps its copy in step with what the
            // browser shows.
            builder.AddAttribute(8, "oninput",
                EventCallback.Factory.CreateBinder(this, (string value) => _draftTitle = value, _draftTitle));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(9, "h3");
            builder.AddAttribute(10, "class", "tl-header-title");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartEdit));
            builder.AddAttribute(12, "title", "Click to rename");
            // A blank or whitespace title shows a placeholder, but StartEdit still seeds the draft
            // from the real Title.
            builder.AddContent(13, string.IsNullOrWhiteSpace(Title) ? "(untitled chat)" : Title);
            builder.CloseElement();
        }

        builder.OpenElement(14, "span");
        // The three connection switches map the same four cases and must stay in step; for
        // example, Reconnecting gives class tl-conn-warn, the label "Reconnecting…" and the retry
        // tooltip.
        builder.AddAttribute(15, "class", "tl-conn-badge tl-conn-" + ConnectionClass());
        builder.AddAttribute(16, "title", ConnectionTooltip());
        builder.AddMarkupContent(17, "<span class=\"tl-conn-dot\"></span>\n        ");
        builder.AddContent(18, ConnectionLabel());
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n\n    ");

        // Parameter names are passed as strings, so the compiler does not check them against
        // UsageBadge's properties; keep them matching exactly.
        builder.OpenComponent<UsageBadge>(20);
        builder.AddComponentParameter(21, "Usage", Usage);
        builder.AddComponentParameter(22, "Model", Model);
        builder.AddComponentParameter(23, "ContextWindow", ContextWindow);
        builder.AddComponentParameter(24, "Pricing", Pricing);
        builder.CloseComponent();
        builder.AddMarkupContent(25, "\n\n    ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "tl-header-actions");

        if (ShowReasoningToggle)
        {
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "class", "btn btn-sm " + (ShowReasoning ? "btn-primary" : "btn-outline-primary"));
            builder.AddAttribute(30, "type", "button");
            builder.AddAttribute(31, "title", ShowReasoning
                ? "Showing model thinking (slower) — click to hide"
                : "Show model thinking (slower)");
            // The button does not flip ShowReasoning itself but sends the negated value: with
            // ShowReasoning false a click raises true, and the button looks unchanged until the
            // parent passes the new value in.
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => OnToggleShowReasoning.InvokeAsync(!ShowReasoning)));
            builder.OpenElement(33, "i");
            builder.AddAttribute(34, "class", "bi " + (ShowReasoning ? "bi-lightbulb-fill" : "bi-lightbulb"));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (ShowRightPaneTabs)
        {
            // Each tab button raises its own tab whether or not it is already active, so any
            // hiding on a repeat click, as the "Hide" titles suggest, is up to the handler.
            var diagnostics = ActiveRightPaneTab == RightPaneTab.Diagnostics;
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "class", "btn btn-sm " + (diagnostics ? "btn-primary" : "btn-outline-primary"));
            builder.AddAttribute(37, "type", "button");
            builder.AddAttribute(38, "title", diagnostics ? "Hide diagnostics" : "Show diagnostics");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => OnSelectRightPaneTab.InvokeAsync(RightPaneTab.Diagnostics)));
            builder.OpenElement(40, "i");
            builder.AddAttribute(41, "class", "bi " + (diagnostics ? "bi-terminal-fill" : "bi-terminal"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n            ");

            var files = ActiveRightPaneTab == RightPaneTab.Files;
            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "class", "btn btn-sm " + (files ? "btn-primary" : "btn-outline-primary"));
            builder.AddAttribute(45, "type", "button");
            builder.AddAttribute(46, "title", files ? "Hide files" : "Show files");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => OnSelectRightPaneTab.InvokeAsync(RightPaneTab.Files)));
            builder.OpenElement(48, "i");
            builder.AddAttribute(49, "class", "bi " + (files ? "bi-folder-fill" : "bi-folder"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n            ");

            var memory = ActiveRightPaneTab == RightPaneTab.Memory;
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "class", "btn btn-sm " + (memory ? "btn-primary" : "btn-outline-primary"));
            builder.AddAttribute(53, "type", "button");
            builder.AddAttribute(54, "title", memory ? "Hide memory" : "Show memory");
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => OnSelectRightPaneTab.InvokeAsync(RightPaneTab.Memory)));
            builder.OpenElement(56, "i");
            builder.AddAttribute(57, "class", "bi " + (memory ? "bi-bookmark-fill" : "bi-bookmark"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n            ");

            var recordings = ActiveRightPaneTab == RightPaneTab.Recordings;
            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "class", "btn btn-sm " + (recordings ? "btn-primary" : "btn-outline-primary"));
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "title", recordings ? "Hide recordings" : "Show recordings");
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => OnSelectRightPaneTab.InvokeAsync(RightPaneTab.Recordings)));
            builder.OpenElement(64, "i");
            builder.AddAttribute(65, "class", "bi " + (recordings ? "bi-record-circle-fill" : "bi-record-circle"));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (Status == ChatStatus.Archived)
        {
            builder.OpenElement(66, "button");
            builder.AddAttribute(67, "class", "btn btn-sm btn-outline-secondary");
            // Restore and Archive pass the click straight to the parent's callbacks, with no
            // confirmation and no change to local state.
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRestore));
            builder.AddMarkupContent(69, "\n                Restore\n            ");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnArchive));
            builder.AddMarkupContent(73, "\n                Archive\n            ");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Seeding from Title on each start discards any earlier draft, so an edit begins from the
    /// current name.
    /// </summary>
    private void StartEdit()
    {
        _draftTitle = Title;
        _editing = true;
    }

    /// <summary>
    /// Leaves edit mode before deciding, so the heading returns even when nothing is sent; the text
    /// is trimmed, and empty or unchanged text is dropped, so "  Q3 plan " becomes "Q3 plan" and
    /// raises OnRename only if Title differs.
    /// </summary>
    private async Task CommitEdit()
    {
        _editing = false;
        var trimmed = (_draftTitle ?? "").Trim();
        if (trimmed.Length == 0 || trimmed == Title) return;
        await OnRename.InvokeAsync(trimmed);
    }

    /// <summary>
    /// Keys other than Enter and Escape are ignored, leaving typing to the oninput binder.
    /// </summary>
    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        // Escape drops the draft without notifying anyone: it is reseeded from Title, so the blur
        // the browser fires as the input is removed commits nothing.
        if (e.Key == "Enter") await CommitEdit();
        else if (e.Key == "Escape") { _editing = false; _draftTitle = Title; }
    }

    /// <summary>
    /// Any value other than the three named cases falls through to the muted class, matching the
    /// "Connecting…" label below.
    /// </summary>
    private string ConnectionClass() => Connection switch
    {
        ChatConnectionStatus.Live => "live",
        ChatConnectionStatus.Reconnecting => "warn",
        ChatConnectionStatus.Disconnected => "danger",
        _ => "muted",
    };

    private string ConnectionLabel() => Connection switch
    {
        ChatConnectionStatus.Live => "Live",
        ChatConnectionStatus.Reconnecting => "Reconnecting…",
        ChatConnectionStatus.Disconnected => "Disconnected",
        _ => "Connecting…",
    };

    private string ConnectionTooltip() => Connection switch
    {
        ChatConnectionStatus.Live => "Streaming connection is open.",
        ChatConnectionStatus.Reconnecting => "Lost the streaming connection — auto-reconnect retrying.",
        ChatConnectionStatus.Disconnected => "Streaming connection lost. Refresh the page to reconnect.",
        _ => "Establishing streaming connection…",
    };
}
