/*
 * Checks the HTML topics, snippets and project files that the shared default conversion writes
 * from the test export: page structure and stylesheet link, lists, snippet references, links and
 * pictures, variables, keywords, help-context mapping and glossary entries. Each test reads files
 * from the one folder supplied by the Converted collection fixture and compares element names,
 * attributes and text.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AuthorItConverter.Tests
{
    [Collection("Converted")]
    public class TopicTests
    {
        static readonly XNamespace MadCap = Converted.MadCap;
        readonly string folder;

        public TopicTests(Converted converted)
        {
            folder = converted.Run().Folder;
        }

        /// <summary>
        /// Joins the path under Content/Guide and returns the body element; a missing file throws.
        /// </summary>
        XElement Body(params string[] path)
        {
            return Converted.Load(folder, "Content", "Guide", Path.Combine(path)).Element("body");
        }

        [Fact]
        public void TopicHasHeadStylesheetHeadingAndStyledText()
        {
            var html = Converted.Load(folder, "Content", "Guide", "Basics", "Welcome.htm");
            Assert.Equal("html", html.Name);
            // The MadCap prefix must be declared on the root so MadCap elements in the body use
            // it.
            Assert.Equal(MadCap.NamespaceName, html.GetNamespaceOfPrefix("MadCap")?.NamespaceName);
            Assert.Equal("Welcome", html.Element("head").Element("title").Value);
            // Relative from Content/Guide/Basics: two levels up reaches Content, then
            // Resources/Stylesheets.
            Assert.Equal("../../Resources/Stylesheets/authorit.css", html.Element("head").Element("link").Attribute("href").Value);
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Resources", "Stylesheets", "authorit.css")));
            var body = html.Element("body");
            // The heading must be the body's first element, before any paragraph.
            Assert.Equal("Welcome", body.Elements().First().Value);
            Assert.Equal("h1", body.Elements().First().Name);
            Assert.Equal("bodytext", body.Element("p").Attribute("class").Value);
        }

        [Fact]
        public void SnippetHoldsOnlyItsText()
        {
            // A snippet's head has no title, and its body holds exactly one text node, so no
            // heading is added.
            var html = Converted.Load(folder, "Content", "Guide", "Shared", "Shared Note.flsnp");
            Assert.Null(html.Element("head").Element("title"));
            Assert.Equal(new[] { "This note is shared." }, html.Element("body").DescendantNodes().OfType<XText>().Select(t => t.Value));
        }

        [Fact]
        public void ListsContinueAndNestByStyle()
        {
            var body = Body("Basics", "Getting Started.htm");
            var numbered = body.Element("ol");
            // Two numbered items sit in a single ol, each li carrying the list style as its class.
            Assert.Equal(new[] { "Open the box.", "Plug it in." }, numbered.Elements("li").Select(li => li.Value));
            Assert.Equal("listnumber", numbered.Element("li").Attribute("class").Value);
            var bullets = body.Element("ul");
            // An item with a nested list keeps its own text in a p, and the deeper style becomes a
            // ul inside that li.
            Assert.Equal("Parts", bullets.Element("li").Element("p").Value);
            Assert.Equal("Screws", bullets.Element("li").Element("ul").Element("li").Value);
            Assert.Equal(new[] { "First item", "Second item" }, Body("Basics", "Welcome.htm").Element("ul").Elements("li").Select(li => li.Value));
        }

        [Fact]
        public void SnippetReferenceIsABlockAloneAndInlineInText()
        {
            var block = Body("Basics", "Welcome.htm").Element(MadCap + "snippetBlock");
            // Relative from the Basics topic to the Shared folder.
            Assert.Equal("../Shared/Shared Note.flsnp", block.Attribute("src").Value);
            var inline = Body("Basics", "Getting Started.htm").Descendants(MadCap + "snippetText").Single();
            // Inside running text the reference is snippetText within the p, not a block.
            Assert.Equal("p", inline.Parent.Name);
            Assert.Equal("../Shared/Shared Note.flsnp", inline.Attribute("src").Value);
        }

        [Fact]
        public void LinksAndPicturesResolve()
        {
            var body = Body("Basics", "Welcome.htm");
            var links = body.Descendants("a").ToDictionary(a => a.Value, a => a.Attribute("href").Value);
            // A topic in the same folder is linked by file name alone; an external URL is kept as
            // is.
            Assert.Equal("Getting Started.htm", links["the basics"]);
            Assert.Equal("https://example.com/", links["our site"]);
            var img = body.Descendants("img").Single();
            // Pictures go to Content/Guide/Images, one level up from Basics.
            Assert.Equal("../Images/logo.png", img.Attribute("src").Value);
            // Width and height are written as attributes in pixels as plain numbers.
            Assert.Equal("12", img.Attribute("width").Value);
            Assert.Equal("8", img.Attribute("height").Value);
            var png = File.ReadAllBytes(Path.Combine(folder, "Content", "Guide", "Images", "logo.png"));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            // A picture with no name is named after its format.
            Assert.Equal(new[] { (byte)'B', (byte)'M' }, File.ReadAllBytes(Path.Combine(folder, "Content", "Guide", "Images", "Image.bmp")).Take(2));
            // A link with no target links back to its own topic.
            Assert.Equal("", Body("Basics", "Getting Started.htm").Descendants("a").Single().Attribute("href").Value);
        }

        [Fact]
        public void VariablesBecomeElementsAndTheHeadingTakesTheFirstValue()
        {
            // The file name keeps the literal <ProductName> while title and heading show the
            // resolved value.
            var html = Converted.Load(folder, "Content", "Guide", "<ProductName> Guide.htm");
            Assert.Equal("Widget Maker Guide", html.Element("head").Element("title").Value);
            Assert.Equal("Widget Maker Guide", html.Element("body").Element("h1").Value);
            // Two variables in one value that both use a third.
            Assert.Equal("About the Widget Maker case with Widget Maker tools", Body("Basics", "About the <Kit>.htm").Element("h1").Value);
            // A variable in body text becomes an empty MadCap variable element named
            // Variables.ProductName, so the paragraph's text reads "Welcome to .".
            var p = Body("Basics", "Welcome.htm").Element("p");
            Assert.Equal("Variables.ProductName", p.Element(MadCap + "variable").Attribute("name").Value);
            Assert.Equal("Welcome to .", p.Value);
        }

        [Fact]
        public void KeywordsAddNoTextAndTheTextKeepsItsOrder()
        {
            var body = Body("Basics", "Getting Started.htm");
            // The keyword element sits in the heading and holds no text, so the heading reads only
            // "Getting Started".
            Assert.Equal("installation", body.Element("h1").Element(MadCap + "keyword").Attribute("term").Value);
            // Whitespace-only nodes are dropped; the rest must appear once each in document order,
            // with keywords adding none.
            Assert.Equal(new[] { "Getting Started", "Begin the installation here.", "Open the box.", "Plug it in.", "Parts", "Screws",
                                 "Remember: ", "This goes ", "nowhere", ".", "Cell text" },
                         body.DescendantNodes().OfType<XText>().Select(t => t.Value).Where(t => t.Trim().Length > 0));
            Assert.Equal("Cell text", body.Element("table").Element("tr").Element("td").Value);
            // The stored term is the decoded attribute value, so "&" appears as one character.
            Assert.Equal("parts & pieces", Body("Basics", "About the <Kit>.htm").Element("h1").Element(MadCap + "keyword").Attribute("term").Value);
        }

        [Fact]
        public void HelpContextReachesHeaderAndAliasFile()
        {
            string advanced = Path.Combine(folder, "Project", "Advanced");
            // The same help-context name goes to the C header as a #define and to the alias file
            // as a Map linking the topic.
            Assert.Contains("#define IDH_WELCOME 1000", File.ReadAllText(Path.Combine(advanced, "HelpContextInfo.h")));
            var map = Converted.Load(advanced, "HelpContextInfo.flali").Element("Map");
            Assert.Equal("IDH_WELCOME", map.Attribute("Name").Value);
            Assert.Equal("/Content/Guide/Basics/Welcome.htm", map.Attribute("Link").Value);
        }

        [Fact]
        public void GlossaryTermTopicBecomesAnEntry()
        {
            // A glossary term topic gives an entry whose term is the topic's title and whose
            // definition links to the topic file.
            var entry = Converted.Load(folder, "Project", "Glossaries", "Glossary.flglo").Element("GlossaryEntry");
            Assert.Equal("Widget", entry.Element("Terms").Element("Term").Value);
            Assert.Equal("/Content/Guide/Widget.htm", entry.Element("Definition").Attribute("Link").Value);
        }
    }
}
