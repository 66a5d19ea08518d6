/*
 * Checks the project files that a conversion writes for the book in the test export: the PDF and
 * HTML5 targets and the user file that points at the HTML5 one, the table of contents, the proxy
 * topics and the variable set. The "Converted" collection fixture supplies one conversion run with
 * no extra options, shared with the other test classes in that collection, so each test here only
 * reads files from that run's folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AuthorItConverter.Tests
{
    /// <summary>
    /// The name ties this class to the ConvertedCollection definition, so xUnit injects the one
    /// shared Converted instance.
    /// </summary>
    [Collection("Converted")]
    public class BookTests
    {
        readonly string folder;

        public BookTests(Converted converted)
        {
            // Run() with no options returns the cached run, so building this class for each test
            // does not convert again.
            folder = converted.Run().Folder;
        }

        /// <summary>
        /// Joins the parts under the run folder and returns the root element; a missing file throws
        /// and fails the test.
        /// </summary>
        XElement Load(params string[] path)
        {
            return Converted.Load(folder, path);
        }

        [Fact]
        public void EachBookGetsAPdfAndAnHtml5Target()
        {
            var pdf = Load("Project", "Targets", "User Guide PDF.fltar");
            var html5 = Load("Project", "Targets", "User Guide HTML5.fltar");
            Assert.Equal("CatapultTarget", pdf.Name);
            Assert.Equal("PDF", pdf.Attribute("Type").Value);
            Assert.Equal("WebHelp2", html5.Attribute("Type").Value);
            Assert.Equal("/Project/TOCs/User Guide.fltoc", pdf.Attribute("MasterToc").Value);
            Assert.Equal("/Project/TOCs/User Guide.fltoc", html5.Attribute("MasterToc").Value);
            // The user file lies under a folder named after the account that ran the tests, so
            // this expects the console program to have run as that same user.
            var user = Load("Project", "Users", Environment.UserName, "UserData.fluser");
            Assert.Equal("/Project/Targets/User Guide HTML5.fltar", user.Attribute("PrimaryTarget").Value);
        }

        [Fact]
        public void TableOfContentsFollowsTheBookContents()
        {
            var toc = Load("Project", "TOCs", "User Guide.fltoc");
            Assert.Equal("CatapultToc", toc.Name);
            // The book title keeps its variable reference in the [%=...%] form, and the Contents,
            // Figures and Index proxy topics are top-level entries alongside Welcome.
            Assert.Equal(new[] { "[%=Variables.ProductName%] Guide", "Contents", "Welcome", "Figures", "Index" },
                         toc.Elements("TocEntry").Select(e => e.Attribute("Title").Value));
            // Index 2 is Welcome in the order asserted above; its two children link to topics in
            // different folders.
            var welcome = toc.Elements("TocEntry").ElementAt(2);
            Assert.Equal("/Content/Guide/Basics/Welcome.htm", welcome.Attribute("Link").Value);
            Assert.Equal(new[] { "/Content/Guide/Basics/Getting Started.htm", "/Content/Guide/Widget.htm" },
                         welcome.Elements("TocEntry").Select(e => e.Attribute("Link").Value));
        }

        [Theory]
        [InlineData("Index.htm", "Index", "indexProxy")]
        [InlineData("Contents.htm", "Contents", "tocProxy")]
        [InlineData("Figures.htm", "Figures", "listOfProxy")]
        public void ProxyObjectsBecomeTopicsWithTheirProxy(string file, string title, string proxy)
        {
            var body = Load("Content", "Guide", file).Element("body");
            Assert.Equal(title, body.Element("h1").Value);
            // The proxy is an element in the MadCap namespace, for example indexProxy for
            // Index.htm.
            Assert.NotNull(body.Element(Converted.MadCap + proxy));
        }

        [Fact]
        public void VariableSetHoldsEveryVariable()
        {
            var set = Load("Project", "VariableSets", "Variables.flvar");
            Assert.Equal("CatapultVariableSet", set.Name);
            // Values are kept as written, with <Name> references to other variables left
            // unresolved in the set.
            Assert.Equal(new[] { "ProductName=Widget Maker", "Edition=Home", "Kit=<Case> with <Tools>", "Case=<ProductName> case", "Tools=<ProductName> tools" },
                         set.Elements("Variable").Select(v => v.Attribute("Name").Value + "=" + v.Value));
        }
    }
}
