using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AuthorItConverter.Tests
{
    [Collection("Converted")]
    public class ConversionTests
    {
        readonly Converted converted;

        public ConversionTests(Converted converted)
        {
            this.converted = converted;
        }

        [Fact]
        public void ConvertsTheExportIntoAProject()
        {
            var (folder, code, output) = converted.Run();
            // A completed conversion exits with 255; a declined clean exits with 0, as tested
            // below.
            Assert.Equal(255, code);
            Assert.Contains("<CatapultProject", Converted.Read(folder, "Guide.flprj"));
            string css = Converted.Read(folder, "Content", "Resources", "Stylesheets", "authorit.css");
            Assert.Contains(".bodytext{", css);
            Assert.Contains("font-size : 10pt;", css);
            Assert.Contains(".listbullet{", css);
            Assert.Contains("<CatapultSkin", Converted.Read(folder, "Project", "Skins", "Default.flskn"));
            Assert.Contains("<CatapultSkin", Converted.Read(folder, "Project", "Skins", "HTML5.flskn"));
            Assert.True(File.Exists(Path.Combine(folder, "Project", "Advanced", "HelpContextInfo.h")));
            Assert.Contains("<CatapultAliasFile", Converted.Read(folder, "Project", "Advanced", "HelpContextInfo.flali"));
            // The log file is written into the project folder.
            Assert.Contains("Info : Generating styles...", Converted.Read(folder, "AuthorItConverter.log"));
            // The default verbosity is All: the phases with their marks and the log lines.
            Assert.Contains("\rIdentifying topics ", output);
            Assert.Contains("Info : Generating styles...", output);
        }

        [Fact]
        public void FlatPutsTopicsInContentAndSnippetsInTheirFolder()
        {
            // Progress verbosity prints the phase marks but no log lines.
            var (folder, _, output) = converted.Run("/Option Flat /Verbosity Progress");
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Welcome.htm")));
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Getting Started.htm")));
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Resources", "Snippets", "Shared Note.flsnp")));
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Resources", "Images", "logo.png")));
            Assert.False(Directory.Exists(Path.Combine(folder, "Content", "Guide")));
            // The snippet is also a topic of the other book; the reference still finds the snippet.
            Assert.Contains("src=\"Resources/Snippets/Shared Note.flsnp\"", Converted.Read(folder, "Content", "Welcome.htm"));
            // The mark after a phase name is one of / - \ | and is redrawn after a carriage
            // return.
            Assert.Matches(@"\rIdentifying folders [/\-\\|]", output);
            Assert.DoesNotContain("Info :", output);
        }

        [Fact]
        public void AuthorItAndCondensedFollowTheExportFolders()
        {
            string folder = converted.Run().Folder;
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Guide", "Basics", "Welcome.htm")));
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Guide", "Shared", "Shared Note.flsnp")));
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Guide", "Images", "logo.png")));
            // Condensed gathers snippets and images, and drops folders that hold no topic.
            folder = converted.Run("/Option Condensed /Verbosity Minimal").Folder;
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Guide", "Basics", "Welcome.htm")));
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Resources", "Snippets", "Shared Note.flsnp")));
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Resources", "Images", "logo.png")));
            Assert.False(Directory.Exists(Path.Combine(folder, "Content", "Guide", "Shared")));
        }

        [Fact]
        public void BookPicksTheConvertedBook()
        {
            var (folder, _, output) = converted.Run("/Book Admin Guide /Verbosity Log");
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Guide", "Basics", "Administration.htm")));
            Assert.False(File.Exists(Path.Combine(folder, "Content", "Guide", "Basics", "Welcome.htm")));
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Guide", "Shared", "Shared Note.flsnp")));
            Assert.Equal(new[] { "Admin Guide HTML5.fltar", "Admin Guide PDF.fltar" },
                         Directory.GetFiles(Path.Combine(folder, "Project", "Targets")).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Contains("Administration", Converted.Read(folder, "Project", "TOCs", "Admin Guide.fltoc"));
            Assert.Contains("Info : Adding book '101' to relevant list.", output);
            // Log verbosity prints only lines, with no carriage-return marks.
            Assert.DoesNotContain("\r", output);
            // A book can also be picked by its number, as the log line for book 101 shows.
            folder = converted.Run("/Book 100 /Verbosity Minimal").Folder;
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Guide", "Basics", "Welcome.htm")));
            Assert.False(File.Exists(Path.Combine(folder, "Content", "Guide", "Basics", "Administration.htm")));
        }

        [Fact]
        public void LogFileEndsWithTheLastLoggedLine()
        {
            var (folder, _, output) = converted.Run("/Book Admin Guide /Verbosity Log");
            // The last log line; X may add a warning of its own on the error output.
            string last = output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Last(l => l.Contains(" : "));
            // Each file line has a prefix and " : " before the printed line.
            Assert.EndsWith(" : " + last, File.ReadAllLines(Path.Combine(folder, "AuthorItConverter.log")).Last());
        }

        [Fact]
        public void AFileOfAnotherLocaleIsSkippedWithoutWaitingForItsThread()
        {
            var (folder, _, output) = converted.Run((export, ait) =>
            {
                // The first file gets locale 1. The copy gets a new ID and locale 2 under another
                // name, so only logo2.png should be skipped.
                XElement file = export.Descendants(ait + "File").First();
                file.Element(ait + "Object").Add(new XElement(ait + "LocID", 1));
                XElement other = new XElement(file);
                other.Element(ait + "Object").SetElementValue(ait + "ID", 401);
                other.Element(ait + "Object").SetElementValue(ait + "LocID", 2);
                other.SetElementValue(ait + "PrintFilename", "logo2.png");
                file.AddAfterSelf(other);
            }, "/Verbosity Log");
            Assert.Equal(new[] { "Image.bmp", "logo.png" },
                         Directory.GetFiles(Path.Combine(folder, "Content", "Guide", "Images")).Select(Path.GetFileName).OrderBy(f => f));
            // The run goes on past the images, and no worker has to be cancelled for the skipped
            // file.
            Assert.Contains("Info : Converting variables", output);
            Assert.DoesNotContain("Cancelling remaining threads.", output);
        }

        [Fact]
        public void ATopicWithNoFolderIsLoggedAndTheRestConverts()
        {
            // A glossary term in the book, with no folder and so no page.
            var (folder, code, output) = converted.Run((export, ait) =>
            {
                // Topic 205 is placed in the book tree after node 221.
                export.Descendants(ait + "Topic").First().AddBeforeSelf(new XElement(ait + "Topic",
                    new XElement(ait + "Object", new XElement(ait + "ID", 205), new XElement(ait + "BasedOn", 220)),
                    new XElement(ait + "Headings", new XElement(ait + "All", "Gadget")),
                    new XElement(ait + "Text", new XElement(ait + "p", new XAttribute("id", 10), "A bigger part."))));
                export.Descendants(ait + "Node").First(n => (string)n.Attribute("id") == "221").AddAfterSelf(new XElement(ait + "Node", new XAttribute("id", 205)));
            }, "/Hint /Verbosity Log");
            Assert.Equal(255, code);
            // The missing topic is reported exactly once, and the run still ends with 255.
            Assert.Equal(new[] { "Error : Could not find topic (205)." },
                         output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("Error")));
            Assert.Contains("Info : Converting variables", output);
            // The IDs are compared as strings, and 205 is absent.
            Assert.Equal(new[] { "200", "201", "203", "210", "221", "230" },
                         File.ReadAllLines(Path.Combine(folder, "topics.hint")).Select(l => l.Split(',')[0]).OrderBy(id => id));
            string glossary = Converted.Read(folder, "Project", "Glossaries", "Glossary.flglo");
            Assert.Contains("Widget", glossary);
            Assert.DoesNotContain("Gadget", glossary);
        }

        [Fact]
        public void DefaultFolderAndAnExistingOneAskedAbout()
        {
            // A fresh folder holds the export, so the default project folder does not exist yet.
            string dir = Path.Combine(Path.GetTempPath(), "aic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string export = Path.Combine(dir, "Guide.xml");
                File.Copy(Converted.Export, export);
                var (code, output) = ConsoleRun.Run($"/Input \"{export}\" /Verbosity Minimal");
                Assert.Equal(255, code);
                // The default project folder sits beside the export and is named after it without
                // the extension.
                Assert.True(File.Exists(Path.Combine(dir, "Guide", "Guide.flprj")));
                Assert.DoesNotContain("Info :", output);
                Assert.DoesNotContain("\r", output);

                string marker = Path.Combine(dir, "Guide", "keep.txt");
                File.WriteAllText(marker, "kept");
                (code, output) = ConsoleRun.Run($"/Input \"{export}\"", "no\n");
                Assert.Equal(0, code);
                Assert.Contains("do you want to clean it", output);
                Assert.True(File.Exists(marker));

                // Yes empties the folder, nested folders and all, before converting again.
                string[] stale = { Path.Combine(dir, "Guide", "Content", "stale.txt"), Path.Combine(dir, "Guide", "Project", "stale.txt") };
                foreach (string file in stale)
                {
                    File.WriteAllText(file, "stale");
                }
                (code, output) = ConsoleRun.Run($"/Input \"{export}\" /Verbosity Log", "yes\n");
                Assert.Equal(255, code);
                Assert.False(File.Exists(marker) || stale.Any(File.Exists), output);
                Assert.True(File.Exists(Path.Combine(dir, "Guide", "Guide.flprj")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
