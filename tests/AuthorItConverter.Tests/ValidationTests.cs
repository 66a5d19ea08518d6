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

        static string[] Validate(string folder, string export = null)
        {
            var (code, output) = ConsoleRun.Run($"/Input \"{export ?? Converted.Export}\" /Output \"{folder}\" /Validate");
            Assert.True(code == 0, output);
            return File.ReadAllLines(Path.Combine(folder, "Validation.log"));
        }

        [Fact]
        public void HintNamesTopicsAndValidationReportsOnlyDamage()
        {
            string folder = converted.Run("/Hint /Verbosity Minimal").Folder;
            string basics = Path.Combine(folder, "Content", "Guide", "Basics");
            var hints = File.ReadAllLines(Path.Combine(folder, "topics.hint")).ToDictionary(l => l.Split(',')[0], l => l.Split(',')[1]);
            Assert.Equal(Path.Combine(basics, "Welcome.htm"), hints["200"]);
            Assert.Equal(Path.Combine(folder, "Content", "Guide", "Shared", "Shared Note.flsnp"), hints["210"]);
            Assert.True(hints.Values.All(File.Exists));

            Assert.Empty(Validate(folder));

            string welcome = Path.Combine(basics, "Welcome.htm");
            File.WriteAllText(welcome, File.ReadAllText(welcome).Replace("First item", ""));
            File.Delete(Path.Combine(basics, "Getting Started.htm"));
            var report = Validate(folder).OrderBy(l => l).ToArray();
            Assert.Equal(new[] { "[200] : Welcome.htm : DroppedText:1,ShiftedText:3", "[201] : Getting Started.htm : MissingFile:1" }, report);
        }

        [Fact]
        public void ATopicThatCannotBeLoadedLeavesTheOthersChecked()
        {
            // The page of a heading with an accent is not found again under its short name here.
            string folder = converted.Run((export, ait) => export.Descendants(ait + "All").Single(a => a.Value == "Widget").Value = "Widgét", "/Hint /Verbosity Minimal").Folder;
            string welcome = Path.Combine(folder, "Content", "Guide", "Basics", "Welcome.htm");
            File.WriteAllText(welcome, File.ReadAllText(welcome).Replace("First item", ""));
            Assert.Equal(new[] { "[200] : Welcome.htm : DroppedText:1,ShiftedText:3" }, Validate(folder, Path.Combine(Path.GetDirectoryName(folder), "Guide.xml")));
        }

        [Fact]
        public void MissingExportOrProjectEndsWithAnError()
        {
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
            File.WriteAllText(broken, File.ReadAllText(Converted.Export).Substring(0, 500));
            (code, output) = ConsoleRun.Run($"/Input \"{broken}\" /Output \"{folder}\" /Validate");
            Assert.Equal(255, code);
            Assert.Contains("Unexpected end of file", output);
        }
    }
}
