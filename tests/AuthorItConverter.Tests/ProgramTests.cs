/*
 * Checks the Windows Forms window and the console program's help. The cancel test seeds the shared
 * settings, then drives a real message loop: a timer clicks Convert once the form is ready, a
 * handler on the message list clicks Cancel at the first topic line, and a second Cancel closes
 * the window after the worker threads have left the form's ActiveThreads registry, read by
 * reflection. The test fails if a registered thread died, if two minutes pass, or if a project
 * file was written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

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
                // Handles pending messages, including those from showing, before the title and the
                // combo items are read.
                Application.DoEvents();
                Assert.Matches(@"^MadCap Author-it® to Flare Converter \d+\.\d+$", form.Text);
                // Find searches child controls at every depth; Single throws unless exactly one
                // control has the name.
                var options = (ComboBox)form.Controls.Find("mPathOptionCombo", true).Single();
                Assert.Equal(new[] { "Author-it", "Flat", "Condensed" }, options.Items.Cast<object>().Select(o => o.ToString()));
                form.Close();
            }
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            var (code, output) = ConsoleRun.Run("/Help");
            // The printed output serves as the failure message.
            Assert.True(code == 0, output);
            Assert.Contains(CommandConfig.Usage, output);
        }

        [Fact]
        public void CancelStopsTheConversionAndKeepsTheWindow()
        {
            // Nested in a fresh temporary folder, which is deleted as the parent at the end.
            string folder = Path.Combine(Path.GetTempPath(), "aic-" + Guid.NewGuid().ToString("N"), "Guide");
            // ActiveThreads is private and static, so it is read through reflection with a null
            // target.
            var threads = (ConcurrentDictionary<int, Thread>)typeof(AuthorItConverterForm)
                .GetProperty("ActiveThreads", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The window opens with the export and the folder of the last run.
            var settings = (ApplicationSettingsBase)typeof(AuthorItConverterForm).Assembly
                .GetType("AuthorItConverter.Properties.Settings").GetProperty("Default").GetValue(null);
            // Set only in memory on the shared Default instance, never saved.
            settings["LastAuthorItExport"] = Converted.Export;
            settings["LastProjectFolder"] = folder;
            var lines = new List<string>();
            // All of these are changed by handlers that run on the UI thread inside
            // Application.Run.
            bool started = false, cancelled = false, escaped = false, timedOut = false;
            var watch = Stopwatch.StartNew();
            using (var form = new AuthorItConverterForm())
            using (var timer = new Timer { Interval = 100 })
            {
                T Find<T>(string name) where T : Control => (T)form.Controls.Find(name, true).Single();
                var list = Find<ListBox>("mMessagesList");
                var convert = Find<Button>("mConvertButton");
                var cancel = Find<Button>("mCancelButton");
                // Cancel while a topic path thread waits for the window to show its line.
                list.SelectedIndexChanged += (s, e) =>
                {
                    lines.Add(list.SelectedItem.ToString());
                    // The cancelled flag makes only the first topic line click Cancel.
                    if (!cancelled && lines.Last().StartsWith("Info : Topic"))
                    {
                        cancelled = true;
                        cancel.PerformClick();
                    }
                };
                timer.Tick += (s, e) =>
                {
                    // Items in the target override combo mark the form as ready; started makes
                    // this click happen once.
                    if (!started && convert.Enabled && Find<ComboBox>("mTargetOverrideCombo").Items.Count > 0)
                    {
                        started = true;
                        convert.PerformClick();
                    }
                    else if (cancelled && threads.IsEmpty)
                    {
                        // Cancel again: it closes the window once the worker has stopped.
                        cancel.PerformClick();
                    }
                    // A thread that ended still registered was ended by an exception, which ends the
                    // window program (the test host only swallows it).
                    escaped |= threads.Values.Any(t => !t.IsAlive);
                    // Two minutes cap the run so a hung conversion closes the window instead of
                    // blocking the test.
                    timedOut = watch.Elapsed > TimeSpan.FromMinutes(2);
                    if (escaped || timedOut)
                    {
                        form.Close();
                    }
                };
                timer.Start();
                // Blocks until the form closes, running the timer and list handlers meanwhile.
                Application.Run(form);
            }
            // Checked before the folder is deleted, then asserted after cleanup so a failure still
            // removes it.
            bool project = File.Exists(Path.Combine(folder, "Guide.flprj"));
            Directory.Delete(Path.GetDirectoryName(folder), true);
            // The collected lines become the failure message.
            Assert.False(escaped || timedOut, string.Join("\n", lines));
            Assert.Contains("Info : Processing cancelled.", lines);
            Assert.False(project);
        }
    }
}
