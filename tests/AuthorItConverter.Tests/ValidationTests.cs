/*
 * Checks the console /Validate mode, which compares a converted project with its export and writes
 * Validation.log with one line per damaged topic. A /Hint run writes topics.hint, a line per topic
 * holding a key and that topic's file path. The tests damage files after converting and compare
 * the sorted report. A missing export, a missing project folder and a truncated export must each
 * end with exit code 255.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AuthorItConverter.Tests
{
    [Collection("Converted")]
    public class ValidationTests
    {
        readonly Converted converted;

        public ValidationTests(Converted converted)
        {
            this.converted = converted;
        }

        /// <summary>
        /// Runs validation without /Clean on an existing folder, asserts exit code 0 and returns
        /// the log's lines.
        /// </summary>
        static string[] Validate(string folder, string export = null)
        {
            var (code, output) = ConsoleRun.Run($"/Input \"{export ?? Converted.Export}\" /Output \"{folder}\" /Validate");
            Assert.True(code == 0, output);
            return File.ReadAllLines(Path.Combine(folder, "Validation.log"));
        }

        [Fact]
        public void HintNamesTopicsAndValidationReportsOnlyDamage()
        {
            // This option string differs from the default run's, so it converts once into its own
            // folder, shared by tests that pass the same options.
            string folder = converted.Run("/Hint /Verbosity Minimal").Folder;
            string basics = Path.Combine(folder, "Content", "Guide", "Basics");
            // Each line splits at commas into key and path; ToDictionary throws if a key repeats.
            var hints = File.ReadAllLines(Path.Combine(folder, "topics.hint")).ToDictionary(l => l.Split(',')[0], l => l.Split(',')[1]);
            Assert.Equal(Path.Combine(basics, "Welcome.htm"), hints["200"]);
            Assert.Equal(Path.Combine(folder, "Content", "Guide", "Shared", "Shared Note.flsnp"), hints["210"]);
            Assert.True(hints.Values.All(File.Exists));

            // An undamaged project gives an empty report.
            Assert.Empty(Validate(folder));

            string welcome = Path.Combine(basics, "Welcome.htm");
            // Removing one list item's text from Welcome yields the counts DroppedText:1 and
            // ShiftedText:3 in its line.
            File.WriteAllText(welcome, File.ReadAllText(welcome).Replace("First item", ""));
            // A deleted topic is reported as MissingFile:1 rather than being skipped.
            File.Delete(Path.Combine(basics, "Getting Started.htm"));
            var report = Validate(folder).OrderBy(l => l).ToArray();
            Assert.Equal(new[] { "[200] : Welcome.htm : DroppedText:1,ShiftedText:3", "[201] : Getting Started.htm : MissingFile:1" }, report);
        }

        [Fact]
        public void ATopicThatCannotBeLoadedLeavesTheOthersChecked()
        {
            // The snippet's folder name holds an escaped hyphen ("%2D"): the document loader reads the path
            // as a URL, looks for "Shared-Notes" and cannot load the snippet. The damaged pages are still
            // reported, the one whose heading holds characters outside Latin-1 among them.
            string folder = converted.Run((export, ait) =>
            {
                // Single throws unless exactly one element matches, so the change touches one
                // folder name and one title.
                export.Descendants(ait + "Name").Single(n => n.Value == "Shared").Value = "Shared%2DNotes";
                export.Descendants(ait + "All").Single(a => a.Value == "Getting Started").Value = "Getting Started – Schritt für Schritt";
            }, "/Hint /Verbosity Minimal").Folder;
            string basics = Path.Combine(folder, "Content", "Guide", "Basics");
            string welcome = Path.Combine(basics, "Welcome.htm");
            File.WriteAllText(welcome, File.ReadAllText(welcome).Replace("First item", ""));
            string steps = Path.Combine(basics, "Getting Started – Schritt für Schritt.htm");
            File.WriteAllText(steps, File.ReadAllText(steps).Replace("Plug it in.", "Plug it out."));
            // The folder is written with the escape as literal characters.
            Assert.True(File.Exists(Path.Combine(folder, "Content", "Guide", "Shared%2DNotes", "Shared Note.flsnp")));
            // The changed export lies beside the project folder, so its path comes from the
            // folder's parent.
            var report = Validate(folder, Path.Combine(Path.GetDirectoryName(folder), "Guide.xml")).OrderBy(l => l).ToArray();
            Assert.Equal(new[] { "[200] : Welcome.htm : DroppedText:1,ShiftedText:3", "[201] : Getting Started – Schritt für Schritt.htm : DroppedText:1" }, report);
        }

        [Fact]
        public void MissingExportOrProjectEndsWithAnError()
        {
            // This folder is never created, so the export cannot be found.
            string missing = Path.Combine(Path.GetTempPath(), "aic-missing", "guide.xml");
            var (code, output) = ConsoleRun.Run($"/Input \"{missing}\" /Output \"{Path.GetTempPath()}\" /Validate");
            Assert.Equal(255, code);
            Assert.Contains($"Could not find '{missing}'.", output);
            (code, output) = ConsoleRun.Run($"/Input \"{Converted.Export}\" /Output \"{Path.GetDirectoryName(missing)}\" /Validate");
            Assert.Equal(255, code);
            Assert.Contains($"Could not find '{Path.GetDirectoryName(missing)}'.", output);
            // A broken export is an error too, not an empty report.
            string folder = converted.Run().Folder;
            string broken = Path.Combine(folder, "broken.xml");
            // The first 500 characters leave the XML unclosed, so loading throws instead of
            // producing a report.
            File.WriteAllText(broken, File.ReadAllText(Converted.Export).Substring(0, 500));
            (code, output) = ConsoleRun.Run($"/Input \"{broken}\" /Output \"{folder}\" /Validate");
            Assert.Equal(255, code);
            Assert.Contains("Unexpected end of file", output);
        }
    }
}
