using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AuthorItConverter.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void WindowShowsTitleAndPathOptions()
        {
            using (var form = new AuthorItConverterForm())
            {
                form.Show();
                Application.DoEvents();
                Assert.Matches(@"^MadCap Author-it® to Flare Converter \d+\.\d+$", form.Text);
                var options = (ComboBox)form.Controls.Find("mPathOptionCombo", true).Single();
                Assert.Equal(new[] { "Author-it", "Flat", "Condensed" }, options.Items.Cast<object>().Select(o => o.ToString()));
                form.Close();
            }
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            var (code, output) = ConsoleRun.Run("/Help");
            Assert.True(code == 0, output);
            Assert.Contains(CommandConfig.Usage, output);
        }
    }
}
