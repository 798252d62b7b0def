/*
 * Picks how one chat content block is shown by matching its runtime type. Text, action, chart,
 * file, table, citation and error blocks each go to their own component with the block or its
 * fields as parameters, and file blocks also get the host's file transfer. Artifact blocks go
 * through the optional renderer registry and fall back to a generic card. A block of any other
 * type adds nothing to the render tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sailor.AI.EmbeddedChat.Contracts.Artifacts;
using Sailor.AI.EmbeddedChat.Contracts.Content;
using Sailor.AI.EmbeddedChat.Contracts.Rendering;
using Sailor.AI.EmbeddedChat.Contracts.Sessions;

namespace Sailor.AI.EmbeddedChat;

public class ContentBlockRenderer : ComponentBase
{
    [Parameter, EditorRequired]
    public ContentBlock Block { get; set; } = default!;

    [Parameter]
    public EventCallback<string> OnChipClicked { get; set; }

    /// <summary>File transfer surface, passed to the file card for file blocks.</summary>
    [Parameter]
    public IEmbeddedFileTransfer? FileTransfer { get; set; }

    /// <summary>
    /// Renderer registry for native <see cref="ArtifactContentBlock"/> frames. Unresolved
    /// kinds (or a render failure) fall back to the <see cref="NativeArtifactFallback"/> card.
    /// </summary>
    [Parameter]
    public INativeArtifactRendererRegistry? ArtifactRendererRegistry { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Type patterns are tested in order, and a block that matches no case renders nothing at
        // all, with no error or placeholder.
        switch (Block)
        {
            case TextContentBlock text:
                builder.OpenComponent<MarkdownRenderer>(0);
                builder.AddComponentParameter(1, "Source", text.Text);
                builder.CloseComponent();
                break;

            case ActionContentBlock action:
                builder.OpenComponent<ActionChips>(2);
                builder.AddComponentParameter(3, "Choices", action.Choices);
                // The host callback is re-wrapped with this component as receiver, so a chip click
                // also re-renders this renderer after the host handles it.
                builder.AddComponentParameter(4, "OnChipClicked", EventCallback.Factory.Create<string>(this, OnChipClicked));
                builder.CloseComponent();
                break;

            case ChartContentBlock chart:
                builder.OpenComponent<ChartBlock>(5);
                // The chart spec is passed on as its raw JSON text, unparsed, so the chart
                // component does its own parsing of the spec.
                builder.AddComponentParameter(6, "Json", chart.Spec.GetRawText());
                builder.CloseComponent();
                break;

            case ArtifactContentBlock artifact:
                // The artifact is wrapped in a RenderFragment, so the registry lookup and the
                // renderer call run when that fragment is rendered, not when the switch runs.
                builder.AddContent(7, RenderArtifact(artifact.Descriptor));
                break;

            case FileContentBlock file:
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "tl-chat-file-strip");
                builder.OpenComponent<ChatFile>(10);
                builder.AddComponentParameter(11, "File", ToFileRef(file));
                builder.AddComponentParameter(12, "FileTransfer", FileTransfer);
                builder.CloseComponent();
                builder.CloseElement();
                break;

            case TableContentBlock table:
                builder.OpenComponent<ContentTableBlock>(13);
                builder.AddComponentParameter(14, "Block", table);
                builder.CloseComponent();
                break;

            case CitationContentBlock citation:
                builder.OpenComponent<ContentCitationBlock>(15);
                builder.AddComponentParameter(16, "Block", citation);
                builder.CloseComponent();
                break;

            case ErrorContentBlock error:
                builder.OpenComponent<ContentErrorBlock>(17);
                builder.AddComponentParameter(18, "Block", error);
                builder.CloseComponent();
                break;
        }
    }

    /// <summary>
    /// The five fields are copied positionally into the file reference that the file card expects.
    /// </summary>
    private static ToolFileRef ToFileRef(FileContentBlock b)
        => new(b.FileId, b.Path, b.FileName, b.FileTypeShortName, b.Description);

    private RenderFragment RenderArtifact(NativeArtifactDescriptor descriptor) => builder =>
    {
        // A missing registry and an unresolved kind both leave renderer null, and either one skips
        // straight to the fallback card below.
        var renderer = ArtifactRendererRegistry?.Resolve(descriptor);
        if (renderer is not null)
        {
            RenderFragment? fragment;
            try
            {
                // Every artifact renderer gets the same fixed culture and false flag here,
                // whatever the host's settings are.
                fragment = renderer.Render(new NativeArtifactRenderContext(descriptor, "en-US", false));
            }
            catch
            {
                fragment = null;
            }

            if (fragment is not null)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "tl-extension-block");
                builder.AddContent(21, fragment);
                builder.CloseElement();
                // The return keeps the fallback card from also being added after a successful
                // render.
                return;
            }
        }

        builder.OpenComponent<NativeArtifactFallback>(22);
        builder.AddComponentParameter(23, "Title", descriptor.Title);
        builder.AddComponentParameter(24, "Kind", descriptor.Kind);
        builder.CloseComponent();
    };
}
