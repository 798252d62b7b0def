global using Markdig;
global using Markdig.Syntax;
global using Markdig.Renderers;
global using Markdig.Renderers.Html;
global using Markdig.Renderers.Html.Inlines;
global using Sailor.AI.EmbeddedChat.Contracts.Response;
