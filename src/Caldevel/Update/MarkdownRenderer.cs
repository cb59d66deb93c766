using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Markdig;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Block = System.Windows.Documents.Block;
using Inline = System.Windows.Documents.Inline;
using List = System.Windows.Documents.List;

namespace Caldevel.Update;

// Markdown -> WPF FlowDocument, styled from the application's brush resources where present.
//
// Security model: `html` blocks are dropped entirely and inline raw HTML is dropped except for <br>,
// and only http/https/mailto links become clickable (see ResolveUrl). Anything unsupported degrades
// to readable plain text or is skipped, never a crash.
public static class MarkdownRenderer
{
    /// <summary>
    /// Only these extensions are enabled. Raw HTML is still parsed by CommonMark itself, which is
    /// why RenderBlock and RenderInline must drop it explicitly.
    /// </summary>
    static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseEmphasisExtras(EmphasisExtraOptions.Default)        // ~~gone~~, sub/superscript, inserted, marked
        .UseAutoLinks()                                         // bare urls / emails
        .UseTaskLists()                                         // - [ ] done
        .Build();

    /// <summary>
    /// A comma list is a WPF fallback chain: the first installed family wins, and Consolas is used
    /// when Cascadia Mono is missing.
    /// </summary>
    static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");

    /// <summary>
    /// These brushes are looked up again on every access, so documents built after a theme change
    /// pick up the new resources.
    /// </summary>
    static Brush CodeBackground => Resource("CodeBrush", Brushes.WhiteSmoke);
    static Brush QuoteBorder => Resource("QuoteBorderBrush", Brushes.LightGray);
    static Brush Accent => Resource("AccentBrush", Brushes.SteelBlue);
    static Brush Subtle => Resource("SubtleTextBrush", Brushes.Gray);

    // The reading-surface base style for a notes document.
    public static FlowDocument CreateDocument() => new()
    {
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = 13,
        PagePadding = new Thickness(14, 10, 14, 10),
        TextAlignment = TextAlignment.Left,
        Background = Resource("CardBrush", Brushes.White),
    };

    // Parse one markdown notes document and append its rendered blocks.
    public static void Append(FlowDocument document, string markdown, Uri? baseUri = null)
    {
        // A null string parses as an empty document and appends nothing.
        var doc = Markdown.Parse(markdown ?? string.Empty, Pipeline);
        foreach (var block in doc)
        {
            // Null results are skipped rather than added as empty blocks: dropped HTML, empty
            // containers and unknown blocks.
            if (RenderBlock(block, baseUri) is { } rendered) document.Blocks.Add(rendered);
        }
    }

    // A heading is just a bigger, semibold paragraph; this flavor is also used by hosts that want
    // one outside the notes document.
    public static Paragraph Heading(string text, double fontSize, Thickness margin) => new(new Run(text))
    {
        FontSize = fontSize,
        FontWeight = FontWeights.SemiBold,
        Margin = margin,
    };

    static Block? RenderBlock(Markdig.Syntax.Block block, Uri? baseUri)
    {
        switch (block)
        {
            case HeadingBlock heading:
            {
                var head = new Paragraph
                {
                    // Everything deeper than H3 collapses to body size but keeps the weight.
                    FontSize = heading.Level switch { 1 => 19, 2 => 16.5, 3 => 14.5, _ => 13 },
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, heading.Level <= 2 ? 12 : 8, 0, 4),
                };
                AddInlines(head.Inlines, heading.Inline, baseUri);
                return head;
            }

            case ParagraphBlock paragraph:
            {
                var para = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
                AddInlines(para.Inlines, paragraph.Inline, baseUri);
                return para;
            }

            case ListBlock list:
            {
                var wpf = new List
                {
                    MarkerStyle = list.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(20, 0, 0, 0),
                };
                // OrderedStart is the source text of the first marker. "3." starts the list at 3,
                // while "0." or anything unparsable keeps WPF's default of 1.
                if (list.IsOrdered && int.TryParse(list.OrderedStart, out var start) && start > 0) wpf.StartIndex = start;

                // OfType skips any child that is not a list item instead of failing the cast.
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    var listItem = new ListItem();
                    foreach (var child in item)
                    {
                        // Tight margins keep item blocks flush with their marker.
                        if (RenderBlock(child, baseUri) is { } rendered)
                        {
                            // This overrides whatever margin the child's own case set, nested
                            // lists and code blocks included.
                            rendered.Margin = new Thickness(0, 0, 0, 2);
                            listItem.Blocks.Add(rendered);
                        }
                    }
                    wpf.ListItems.Add(listItem);
                }
                return wpf;
            }

            case QuoteBlock quote:
            {
                var section = new Section
                {
                    BorderBrush = QuoteBorder,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(10, 0, 0, 0),
                    Margin = new Thickness(0, 0, 0, 8),
                    Foreground = Subtle,
                };
                // Nested quotes recurse, so each level adds its own border and indent.
                foreach (var child in quote)
                {
                    if (RenderBlock(child, baseUri) is { } rendered) section.Blocks.Add(rendered);
                }
                return section;
            }

            // This case must stay ahead of the LeafBlock case below, because a code block is a
            // leaf with no inlines and would otherwise be dropped. Fenced code derives from
            // CodeBlock and lands here too.
            case CodeBlock code:
            {
                var codePara = new Paragraph
                {
                    FontFamily = CodeFont,
                    FontSize = 12,
                    Background = CodeBackground,
                    Padding = new Thickness(8, 6, 8, 6),
                    Margin = new Thickness(0, 0, 0, 8),
                };
                // Line endings are normalised and trailing newlines trimmed so no empty last line
                // shows. For example, "a\r\nb\n" gives "a", a break, then "b". An empty block
                // yields one empty Run.
                var lines = code.Lines.ToString().Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
                for (var i = 0; i < lines.Length; i++)
                {
                    if (i > 0) codePara.Inlines.Add(new LineBreak());
                    codePara.Inlines.Add(new Run(lines[i]));
                }
                return codePara;
            }

            // No native counterpart for a thematic break: a reading-width ruled paragraph instead.
            case ThematicBreakBlock:
                // A font size of 1 keeps the empty paragraph almost zero-height, so only its
                // bottom border shows.
                return new Paragraph
                {
                    BorderBrush = QuoteBorder,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    FontSize = 1,
                    Margin = new Thickness(0, 4, 0, 10),
                };

            // Release notes are plain markdown, not HTML pages: drop raw blocks outright rather than
            // rendering them as text.
            case Markdig.Syntax.HtmlBlock:
                return null;

            // This case must follow ListBlock and QuoteBlock, which are ContainerBlocks too. A
            // container with nothing renderable returns null, not an empty Section.
            case ContainerBlock container:
            {
                var section = new Section();
                foreach (var child in container)
                {
                    if (RenderBlock(child, baseUri) is { } rendered) section.Blocks.Add(rendered);
                }
                return section.Blocks.Count > 0 ? section : null;
            }

            case LeafBlock leaf when leaf.Inline is not null:
            {
                var leafPara = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
                AddInlines(leafPara.Inlines, leaf.Inline, baseUri);
                return leafPara;
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// A null container (a leaf without inlines) adds nothing.
    /// </summary>
    static void AddInlines(InlineCollection target, ContainerInline? container, Uri? baseUri)
    {
        if (container is null) return;
        foreach (var inline in container)
        {
            if (RenderInline(inline, baseUri) is { } rendered) target.Add(rendered);
        }
    }

    static Inline? RenderInline(Markdig.Syntax.Inlines.Inline inline, Uri? baseUri)
    {
        switch (inline)
        {
            case LiteralInline literal:
                return new Run(literal.Content.ToString());

            case CodeInline code:
                return new Run(code.Content)
                {
                    FontFamily = CodeFont,
                    FontSize = 12,
                    Background = CodeBackground,
                };

            case LineBreakInline lb:
                // A soft break becomes a space, so wrapped source lines flow as one line. Only
                // hard breaks (two trailing spaces or a backslash) break the line.
                return lb.IsHard ? new LineBreak() : new Run(" ");

            case TaskList task:
                return new Run(task.Checked ? "☑ " : "☐ ");

            case AutolinkInline auto:
                // An email autolink has no scheme of its own. The mailto: prefix is what lets
                // ResolveUrl accept it.
                return CreateLink(new Span(new Run(auto.Url)), auto.IsEmail ? "mailto:" + auto.Url : auto.Url, baseUri);

            // Link text nested in emphasis still has to render, so walk the inlines first; an empty
            // link falls back to showing its target.
            case LinkInline link:
            {
                // Images are LinkInlines in Markdig as well, so they come out as a link showing
                // their alt text. This case must precede the ContainerInline case, as must the
                // emphasis case.
                var content = new Span();
                AddInlines(content.Inlines, link, baseUri);
                if (content.Inlines.Count == 0) content.Inlines.Add(new Run(link.Url ?? string.Empty));
                return CreateLink(content, link.Url, baseUri);
            }

            // '~' renders struck through, a double delimiter bold, a single one italic.
            case EmphasisInline em:
            {
                var span = new Span();
                AddInlines(span.Inlines, em, baseUri);
                // '~' is tested first, so ~~x~~ and the single-tilde subscript both strike
                // through. Other extra delimiters fall to the count check: ==x== and ++x++ become
                // semibold, ^x^ italic.
                if (em.DelimiterChar == '~')
                {
                    span.TextDecorations = TextDecorations.Strikethrough;
                }
                else if (em.DelimiterCount >= 2)
                {
                    span.FontWeight = FontWeights.SemiBold;
                }
                else
                {
                    span.FontStyle = FontStyles.Italic;
                }
                return span;
            }

            case HtmlInline html:
                // Any tag beginning with "<br" becomes a break, whatever its case or closing form.
                // Other tags vanish, but the text between them still arrives as literals.
                return html.Tag.StartsWith("<br", StringComparison.OrdinalIgnoreCase) ? new LineBreak() : null;

            case HtmlEntityInline entity:
                // An entity such as &amp; renders as its decoded character.
                return new Run(entity.Transcoded.ToString());

            // Any remaining container is flattened into an unstyled span so its text survives.
            case ContainerInline container:
            {
                var span = new Span();
                AddInlines(span.Inlines, container, baseUri);
                return span;
            }

            default:
                return null;
        }
    }

    // Markdown link -> Hyperlink. Only http/https/mailto targets (absolute or relative to the base)
    // are honored; a malicious note must not be able to pop file: or custom protocol activation.
    // Anything else keeps its content as plain text.
    static Inline CreateLink(Span content, string? url, Uri? baseUri)
    {
        var target = ResolveUrl(url, baseUri);
        // The span is returned as is, so a refused link stays visible as plain text.
        if (target is null) return content;
        var hyperlink = new Hyperlink(content)
        {
            Foreground = Accent,
            ToolTip = target.ToString(),
            NavigateUri = target,
        };
        // Outside a navigation host WPF does not follow NavigateUri itself, so the click goes to
        // OpenUrl. Marking it handled stops further routing.
        hyperlink.RequestNavigate += (_, e) => { OpenUrl(e.Uri); e.Handled = true; };
        return hyperlink;
    }

    static Uri? ResolveUrl(string? url, Uri? baseUri)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // A relative target resolves only when a base is given. The scheme test runs after
        // resolving, so a file: base cannot produce a clickable link.
        var absolute = Uri.TryCreate(url, UriKind.Absolute, out var parsed) ? parsed
            : baseUri is not null && Uri.TryCreate(baseUri, url, out var relative) ? relative : null;
        return absolute is not null && (absolute.Scheme == Uri.UriSchemeHttps || absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeMailto)
            ? absolute : null;
    }

    // Hand the link to the OS handler. Swallowing failures keeps a dead browser from noisily
    // breaking the dialog that shows the note in the first place.
    public static void OpenUrl(Uri uri)
    {
        try
        {
            // UseShellExecute is off by default on .NET Core. Without it Process.Start tries to
            // run the URL as an executable instead of opening the default handler.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The fallback covers three cases: no Application (as in tests), a missing key, or a resource
    /// that is not a Brush.
    /// </summary>
    static Brush Resource(string key, Brush fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? fallback;
}
