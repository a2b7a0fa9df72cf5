/*
 * Turns a markdown file's text into rendered HTML plus metadata. Parse splits off a leading YAML
 * frontmatter block and reads title and description from it. It then parses the body with the
 * caller's Markdig pipeline and rewrites root-relative URLs in the syntax tree before rendering.
 * Headings and plain text are taken from that same parsed document. Frontmatter errors are
 * swallowed, so a page always gets a body even with bad metadata.
 */
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdig.Renderers.Html;
using SharpDocs.Models;
using System.Text;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace SharpDocs.Services;

public static class DocsParser
{
    /// <summary>
    /// Root-relative markdown link and image URLs are prefixed with this
    /// placeholder so the locale base path can be substituted later.
    /// </summary>
    public const string LocaleBasePlaceholder = "__SHARPDOCS_LOCALE_BASE__";

    public static ParsedDocument Parse(string rawText, MarkdownPipeline pipeline)
    {
        var (frontmatter, body) = SplitFrontmatter(rawText);

        string? title = frontmatter.TryGetValue("title", out var t) ? t : null;
        string? description = frontmatter.TryGetValue("description", out var d) ? d : null;

        var document = Markdown.Parse(body, pipeline);

        // This must precede ToHtml, because rendering reads each link's Url from the tree.
        // Rewriting later would leave the HTML unchanged.
        RewriteRootRelativeUrls(document);

        var html = Markdown.ToHtml(document, pipeline);

        // Only h2 and h3 are kept. The id comes from attributes set by the pipeline, and headings
        // without an id are filtered out, so a pipeline that assigns no ids yields an empty list.
        var headings = document.Descendants<HeadingBlock>()
            .Where(h => h.Level >= 2 && h.Level <= 3)
            .Select(h => new Heading(
                Level: h.Level,
                Text: InlineText(h.Inline),
                Id: h.TryGetAttributes()?.Id ?? ""))
            .Where(h => !string.IsNullOrWhiteSpace(h.Text) && !string.IsNullOrWhiteSpace(h.Id))
            .ToList();

        // RawText is the plain text gathered by ExtractText, not the original markdown.
        return new ParsedDocument(title, description, html, ExtractText(document), headings);
    }

    public static (Dictionary<string, string> Values, string Body) SplitFrontmatter(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The opening dashes must be the very first characters. A leading blank line means no
        // frontmatter, and the whole text is the body.
        if (!text.StartsWith("---"))
            return (values, text);

        // The closing delimiter is found as a newline followed by dashes. For "---\ntitle:
        // A\n---\nBody", end is 12, yamlBlock is "title: A" after trimming, and body is "Body".
        var end = text.IndexOf("\n---", startIndex: 3, StringComparison.Ordinal);
        // Without a closing delimiter, the text is returned untouched, opening dashes included.
        if (end < 0)
            return (values, text);

        var yamlBlock = text.Substring(3, end - 3).Trim('\n', '\r');
        var body = text[(end + 4)..].TrimStart('\r', '\n');

        try
        {
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();

            var result = deserializer.Deserialize<Dictionary<string, object?>>(yamlBlock);
            if (result != null)
            {
                foreach (var kv in result)
                {
                    // Only values that deserialize as strings are kept. Mappings and sequences are
                    // dropped.
                    if (kv.Value is string s)
                        values[kv.Key] = s;
                }
            }
        }
        catch
        {
            // Invalid YAML should not break the page render; metadata remains empty.
        }

        return (values, body);
    }

    /// <summary>
    /// Prefixes root-relative link and image URLs (e.g. "/guide/foo", or "/" for the
    /// locale home) with <see cref="LocaleBasePlaceholder"/>. Protocol-relative URLs ("//host")
    /// and other URLs are left alone.
    /// </summary>
    private static void RewriteRootRelativeUrls(MarkdownDocument doc)
    {
        // Markdig represents images as LinkInline too, so image sources are rewritten along with
        // link targets.
        foreach (var link in doc.Descendants<LinkInline>())
        {
            var url = link.Url;
            if (string.IsNullOrEmpty(url)) continue;
            if (url[0] != '/' || (url.Length > 1 && url[1] == '/')) continue;

            link.Url = LocaleBasePlaceholder + url;
        }
    }

    /// <summary>
    /// Concatenates literal and code-span text, recursing into containers such as emphasis and
    /// links. Other inline types add nothing. For example, "Use `Foo` *now*" gives "Use Foo now".
    /// </summary>
    private static string InlineText(ContainerInline? inline)
    {
        if (inline is null) return "";
        var sb = new StringBuilder();
        foreach (var child in inline)
        {
            switch (child)
            {
                case LiteralInline lit:
                    sb.Append(lit.Content.ToString());
                    break;
                case CodeInline code:
                    sb.Append(code.Content);
                    break;
                case ContainerInline nested:
                    sb.Append(InlineText(nested));
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Each leaf block that has parsed inlines, such as a paragraph or heading, adds its text plus
    /// a space. Leaf blocks without inlines, such as code blocks, add nothing.
    /// </summary>
    private static string ExtractText(MarkdownDocument doc)
    {
        var sb = new StringBuilder();
        foreach (var obj in doc.Descendants())
        {
            if (obj is LeafBlock leaf && leaf.Inline is not null)
            {
                sb.Append(InlineText(leaf.Inline));
                sb.Append(' ');
            }
        }
        return sb.ToString();
    }
}

public sealed record ParsedDocument(
    string? Title,
    string? Description,
    string Html,
    string RawText,
    List<Heading> Headings);
