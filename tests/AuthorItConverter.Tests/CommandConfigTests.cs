/*
 * Checks CommandConfig.Parse on argument arrays as a shell would split them: switches start with
 * "/" or "-", ignore case, may come in any order and take their values from the items that follow.
 * Without /Output the output folder is the input path minus its extension. Usage is asked for on
 * /Help, on /Output alone and on a bare "/Input guide.xml".
 */
using Xunit;

namespace AuthorItConverter.Tests
{
    public class CommandConfigTests
    {
        [Fact]
        public void OptionsInAnyOrderAndDefaults()
        {
            // /Clean takes no value, while /Option and /Verbosity values name enum members.
            var command = CommandConfig.Parse(new[] { "/Verbosity", "Log", "/Option", "Condensed", "/Book", "User Guide", "/Clean", "/Input", "/data/guide.xml" });
            Assert.False(command.ShowUsage);
            Assert.Equal("/data/guide.xml", command.InputFile);
            // Derived from the input: "/data/guide.xml" minus ".xml" gives "/data/guide".
            Assert.Equal("/data/guide", command.OutputFolder);
            Assert.Equal(PathOptions.Condensed, command.PathOptions);
            Assert.Equal("User Guide", command.Book);
            Assert.Equal(Verbosity.Log, command.Verbosity);
            Assert.True(command.Clean);

            // Lower case with a dash and a Windows path; every other setting falls back to its
            // default.
            command = CommandConfig.Parse(new[] { "-input", @"C:\exports\guide.xml" });
            Assert.Equal(@"C:\exports\guide", command.OutputFolder);
            Assert.Equal(PathOptions.AuthorIt, command.PathOptions);
            Assert.Equal(Verbosity.All, command.Verbosity);
            Assert.False(command.Clean);
            Assert.Null(command.Book);
        }

        [Theory]
        [InlineData("/Help")]
        [InlineData("/Input guide.xml")]
        [InlineData("/Output /data/out")]
        public void UsageOnHelpOrWithoutInput(string args)
        {
            // Split(' ') turns each case into the array a shell would pass, e.g. "/Input
            // guide.xml" becomes two items.
            Assert.True(CommandConfig.Parse(args.Split(' ')).ShowUsage);
        }

        [Fact]
        public void PathOfThisMachineStopsBeforeTheNextSwitch()
        {
            // The input path arrives in two items and is joined with one space up to the next
            // switch, "/Output".
            var command = CommandConfig.Parse(new[] { "/Input", "/data/my", "exports/guide.xml", "/Output", "/data/out", "/Clean", "/Option", "Flat" });
            Assert.Equal("/data/my exports/guide.xml", command.InputFile);
            Assert.Equal("/data/out", command.OutputFolder);
            Assert.True(command.Clean);
            Assert.Equal(PathOptions.Flat, command.PathOptions);

            // A switch's name inside a path is no switch, and a book name ends before a "-" switch.
            command = CommandConfig.Parse(new[] { "/Input", "/data/how-to-help/clean/guide.xml", "-Book", "Admin Guide", "-Verbosity", "Log" });
            Assert.False(command.ShowUsage);
            Assert.False(command.Clean);
            Assert.Equal("Admin Guide", command.Book);
            Assert.Equal(Verbosity.Log, command.Verbosity);
        }
    }
}
