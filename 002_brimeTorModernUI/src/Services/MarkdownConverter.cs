/*
 * Turns Markdown text into a WPF FlowDocument through the Markdig.Wpf renderer.
 */
using System.Windows.Documents;

namespace brimeTor.Modern.UI.Services;

public static class MarkdownConverter
{
    public static FlowDocument ToFlowDocument(string markdown) => Markdig.Wpf.Markdown.ToFlowDocument(markdown);
}
