/*
 * Serves as the shared xUnit collection fixture that converts the test export through ConsoleRun
 * and keeps each result while the collection runs. A run for a given option string happens once:
 * the dictionary of Lazy values makes concurrent callers wait on a single conversion. A run from a
 * changed export converts anew each call. All output lies under one temporary root, which Dispose
 * removes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace AuthorItConverter.Tests
{
    /// <summary>
    /// Empty marker class that binds the collection name "Converted" to one shared Converted
    /// instance.
    /// </summary>
    [CollectionDefinition("Converted")]
    public class ConvertedCollection : ICollectionFixture<Converted>
    {
    }

    /// <summary>
    /// Converts the test export once per set of arguments, through the built console program.
    /// </summary>
    public class Converted : IDisposable
    {
        public static string Export { get; } = Path.Combine(ConsoleRun.Repo, "tests", "data", "Guide.xml");

        readonly string root = Path.Combine(Path.GetTempPath(), "aic-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Lazy guarantees one conversion per key even if two threads race in GetOrAdd and both
        /// build a value.
        /// </summary>
        readonly ConcurrentDictionary<string, Lazy<(string Folder, int Code, string Output)>> runs =
            new ConcurrentDictionary<string, Lazy<(string, int, string)>>();

        /// <summary>Runs the conversion into a folder of its own, or gives back the earlier run.</summary>
        public (string Folder, int Code, string Output) Run(string options = "")
        {
            return runs.GetOrAdd(options, key => new Lazy<(string, int, string)>(() =>
            {
                string folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
                // /Clean is always passed, and the options go in unquoted, so "/Hint /Verbosity
                // Minimal" arrives as three arguments.
                var (code, output) = ConsoleRun.Run($"/Input \"{Export}\" /Output \"{folder}\" /Clean {key}");
                return (folder, code, output);
            })).Value;
        }

        /// <summary>Converts a changed copy of the export, saved as Guide.xml beside the project folder.</summary>
        public (string Folder, int Code, string Output) Run(Action<XDocument, XNamespace> change, string options)
        {
            // A folder of its own holds Guide.xml with the project in "out" beside it, so the
            // export is found as the output folder's parent.
            string dir = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            XDocument export = XDocument.Load(Export);
            // The root's namespace is passed so the change can name export elements, e.g. ait +
            // "Name".
            change(export, export.Root.Name.Namespace);
            export.Save(Path.Combine(dir, "Guide.xml"));
            string folder = Path.Combine(dir, "out");
            var (code, output) = ConsoleRun.Run($"/Input \"{Path.Combine(dir, "Guide.xml")}\" /Output \"{folder}\" /Clean {options}");
            return (folder, code, output);
        }

        public static XNamespace MadCap { get; } = "http://www.madcapsoftware.com/Schemas/MadCap.xsd";

        public static XElement Load(string folder, params string[] parts)
        {
            return XDocument.Load(Path.Combine(folder, Path.Combine(parts))).Root;
        }

        public static string Read(string folder, params string[] parts)
        {
            return File.ReadAllText(Path.Combine(folder, Path.Combine(parts)));
        }

        public void Dispose()
        {
            if (Directory.Exists(root))
            {
                // Deletes recursively, taking every run folder with it.
                Directory.Delete(root, true);
            }
        }
    }
}
