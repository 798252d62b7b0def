/*
 * Declares the required Content parameter, defaulting to an empty string.
 */
using Microsoft.AspNetCore.Components;

namespace Sailor.AI.EmbeddedChat;

public partial class UserBubble
{
    [Parameter, EditorRequired]
    public string Content { get; set; } = "";
}
