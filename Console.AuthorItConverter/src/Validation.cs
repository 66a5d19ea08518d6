/*
 * Checks converted help output against its source export. Validate first confirms the source file
 * and destination folder exist and reads an optional topics.hint. It then runs two tasks at once:
 * one collects every .flsnp and .htm file under the destination, and the other loads the source
 * XML and collects its topics. After both finish, ValidateTopic runs for each topic in parallel.
 * ValidateTopic finds the topic's output file, compares its text with the source text and writes
 * any problem counts to Validation.log. The shared state is static, and Report, Urls and
 * OutputTopics must be filled before any ValidateTopic call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Threading.Tasks;

namespace AuthorItConverter
{
    /// <summary>
    /// All state is static and kept across calls; Urls and OutputTopics are only ever added to.
    /// </summary>
    internal class Validation
    {
        /// <summary>
        /// Holds the source export once the loading task has run; its name table also backs each
        /// Resolver.
        /// </summary>
        protected static XmlDocument Document { get; } = new XmlDocument();

        /// <summary>
        /// Full paths of every .flsnp and .htm file under the destination folder; ValidateTopic
        /// matches topic file names against their endings.
        /// </summary>
        protected static List<string> Urls { get; } = new List<string>();

        /// <summary>
        /// Matches a tag-like token of letters and underscores in angle brackets, such as
        /// "&lt;Product_Name&gt;"; SplitVariableText cuts source text on these tokens.
        /// </summary>
        protected static Regex Variables { get; } = new Regex(@"(?<variable>\<[a-zA-Z_]*\>)");

        protected enum CountTracking { DroppedText, ShiftedText, DroppedLinks, MissingLinkItems, BadXml, MissingFile }

        /// <summary>
        /// Problem tallies keyed by topic ID; ValidateTopic replaces the entry for its ID and fills
        /// four of the kinds.
        /// </summary>
        protected static ConcurrentDictionary<string, Dictionary<CountTracking, int>> Counts { get; } = new ConcurrentDictionary<string, Dictionary<CountTracking, int>>();

        /// <summary>
        /// Topic ID to the output file chosen for it; the value is null when no file was found and
        /// no hint applies.
        /// </summary>
        protected static ConcurrentDictionary<string, string> Paths { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Filled from topics.hint as ID to output path; when it holds any entry, only listed
        /// topics are checked, and each hinted path replaces the file search.
        /// </summary>
        protected static Dictionary<string, string> OutputTopics { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Validate sets this to a synchronized writer on Validation.log before any topic is
        /// checked, because parallel threads write to it.
        /// </summary>
        protected static TextWriter Report { get; set; }

        /// <summary>
        /// Synchronized so that concurrent tasks can write error lines through one shared writer.
        /// </summary>
        protected static TextWriter Error { get; } = TextWriter.Synchronized(System.Console.Error);

        protected static TextWriter Output { get; } = TextWriter.Synchronized(System.Console.Out);

        /// <summary>
        /// Built fresh on each read over Document's name table, binding the "ait" and "MadCap"
        /// prefixes that every XPath here uses.
        /// </summary>
        protected static XmlNamespaceManager Resolver
        {
            get
            {
                XmlNamespaceManager resolver = new XmlNamespaceManager(Document.NameTable);
                resolver.AddNamespace("ait", "http://www.authorit.com/xml/authorit");
                resolver.AddNamespace("MadCap", AuthorItConverterForm.MadCapURI);
                return resolver;
            }
        }

        /// <summary>
        /// If the source file or the destination folder is missing, the process exits with -1
        /// instead of throwing; any other failure prints the message and stack trace and also exits
        /// with -1.
        /// </summary>
        public static void Validate(string src, string dest)
        {
            if (!System.IO.File.Exists(src))
            {
                Error.WriteLine($"Could not find '{src}'.");
                DebugPause();
                System.Environment.Exit(-1);
            }
            if (!System.IO.Directory.Exists(dest))
            {
                Error.WriteLine($"Could not find '{dest}'.");
                DebugPause();
                System.Environment.Exit(-1);
            }
            try
            {
                Output.WriteLine($"Validating '{dest}' with information provided by '{src}.'");
                // Any earlier log is removed, so the report holds only this run.
                string reportLocation = System.IO.Path.Combine(dest, "Validation.log");
                if (System.IO.File.Exists(reportLocation))
                {
                    System.IO.File.Delete(reportLocation);
                }
                string topicHint = System.IO.Path.Combine(dest, "topics.hint");
                if (System.IO.File.Exists(topicHint))
                {
                    using (var reader = new System.IO.StreamReader(System.IO.File.Open(topicHint, System.IO.FileMode.Open)))
                    {
                        // Each line is "ID,path"; a line that does not split into exactly two
                        // non-empty parts, such as "12," or "12,a,b", is ignored, and a later line
                        // for the same ID wins.
                        foreach (string line in reader.ReadToEnd().Split(new string[] { System.Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] pair = line.Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);
                            if (pair.Count() == 2)
                            {
                                OutputTopics[pair[0]] = pair[1];
                            }
                        }
                    }
                }
                // The nested writers stay open until the whole topic loop has finished, since
                // Report points at the innermost one throughout.
                using (var reportStream = System.IO.File.Create(reportLocation))
                {
                    using (var originalReport = new System.IO.StreamWriter(reportStream))
                    {
                        using (var report = TextWriter.Synchronized(originalReport))
                        {
                            Report = report;
                            List<XmlNode> topics = new List<XmlNode>();
                            // File gathering and source loading touch separate state, so they run
                            // side by side; the topic loop starts only after both complete.
                            Task task = Task.WhenAll(new Task[]
                            {
                                Task.Factory.StartNew(() => //walk directory tree for files to look for.
                                {
                                    Output.WriteLine("Gathering files...");
                                    Urls.AddRange(System.IO.Directory.GetFiles(dest, "*.flsnp", System.IO.SearchOption.AllDirectories));
                                    Urls.AddRange(System.IO.Directory.GetFiles(dest, "*.htm", System.IO.SearchOption.AllDirectories));
                                    // An empty destination ends the process here, leaving the new
                                    // log empty.
                                    if (Urls.Count == 0)
                                    {
                                        Error.WriteLine("No target files found.");
                                        DebugPause();
                                        System.Environment.Exit(-1);
                                    }
                                }),
                                Task.Factory.StartNew(() =>// load source document, and collect topics.
                                {
                                    Output.WriteLine($"Gathering topic nodes...");
                                    Document.Load(src);
                                    // Only Topic objects directly under the export's Objects
                                    // element are checked.
                                    foreach (XmlNode topic in Document.SelectNodes("/ait:AuthorIT/ait:Objects/ait:Topic", Resolver))
                                    {
                                        topics.Add(topic);
                                    }
                                }),
                            });
                            task.ContinueWith(t => //iterate the topics
                            {
                                // A failure to gather the files or load the source ends the run
                                // with its error instead of an empty report.
                                t.GetAwaiter().GetResult();
                                ParallelLoopResult loop = new ParallelLoopResult();
                                try
                                {
                                    // An exception from one topic is swallowed, so that topic gets
                                    // no report line and the other topics still run.
                                    loop = Parallel.ForEach(topics, topic =>
                                    {
                                        try
                                        {
                                            ValidateTopic(topic);
                                        }
                                        catch (Exception)
                                        { }
                                    }
                                    );
                                }
                                catch (AggregateException)
                                { }
                                while (!loop.IsCompleted)
                                {
                                    Thread.Sleep(30);
                                }
                            }).GetAwaiter().GetResult();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Error.WriteLine($"{ex.Message} : \n{ex.StackTrace}");
                System.Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Locates the converted file for one topic, loads it as XML and compares its body text
        /// with the topic's source text, then writes one report line if any count is non-zero.
        /// </summary>
        public static void ValidateTopic(XmlNode target)
        {
            // First throws when the topic has no ID, and the caller's loop swallows that
            // exception.
            string id = AuthorItConverterForm.Values(target, "ait:Object/ait:ID", Resolver).First();
            // With hints present, unlisted topics are skipped before any count entry is made.
            if (OutputTopics.Count > 0 && !OutputTopics.ContainsKey(id))
            {
                return;
            }
            // The XPath union yields the heading texts in document order, so the first non-empty
            // one among All, PrintHeading, HelpHeading and WebHeading wins; with none, the name
            // becomes "Topic" plus the ID, e.g. "Topic42".
            string leadTitle = AuthorItConverterForm.Values(target, "ait:Headings/ait:All/text()|ait:Headings/ait:PrintHeading/text()|ait:Headings/ait:HelpHeading/text()|ait:Headings/ait:WebHeading/text()", Resolver)
                .Where<string>(s => { return !string.IsNullOrEmpty(s); }).FirstOrDefault();
            if (string.IsNullOrEmpty(leadTitle))
            {
                leadTitle = $"Topic{id}";
            }
            leadTitle = AuthorItConverterForm.FixNameChars(leadTitle, true);
            string snippet = $"{leadTitle}.flsnp";
            string htm = $"{leadTitle}.htm";
            // Matching is by suffix of the full path, so "Intro.htm" also matches "MyIntro.htm";
            // the first hit in Urls order wins, and a snippet is preferred over a page.
            string snippetMatch = Urls.Where(item => item.EndsWith(snippet)).FirstOrDefault();
            string htmlMatch = Urls.Where(item => item.EndsWith(htm)).FirstOrDefault();
            if (snippetMatch == null)
            {
                snippetMatch = htmlMatch;
            }
            string target_url = snippetMatch;
            // With hints, the hinted path is used even when the search found a file; the earlier
            // check guarantees the ID is present.
            if (OutputTopics.Count > 0)
            {
                target_url = OutputTopics[id];
            }
            Paths[id] = target_url;
            // The entry is replaced rather than merged, so a repeated ID keeps only the last
            // topic's counts.
            Counts[id] = new Dictionary<CountTracking, int>();
            Counts[id][CountTracking.DroppedText] = 0;
            Counts[id][CountTracking.ShiftedText] = 0;
            Counts[id][CountTracking.BadXml] = 0;
            Counts[id][CountTracking.MissingFile] = 0;
            if (!string.IsNullOrEmpty(target_url))
            {
                Output.WriteLine($"Processing {id} : {target_url}");
                // A path longer than 260 characters is counted as missing without checking the
                // disk.
                if (target_url.Length > 260 || !File.Exists(target_url))
                {
                    Counts[id][CountTracking.MissingFile] = 1;
                }
                else
                {
                    XmlDocument result = new XmlDocument();
                    try
                    {
                        char[] shortPathName = new char[1024];
                        // The short 8.3 form is loaded so long paths still open; if no short name
                        // comes back, the document stays empty. The report keeps the real name.
                        uint length = AuthorItConverterForm.GetShortPathName(target_url, shortPathName, shortPathName.Length);
                        if (length > 0)
                        {
                            string short_url = new string(shortPathName);
                            short_url = short_url.Substring(0, (int)length);
                            result.Load(short_url);
                        }
                    }
                    catch (XmlException)
                    {
                        Counts[id][CountTracking.BadXml] = 1;
                    }
                    // Comparison runs only when the target parsed; an empty document from a failed
                    // short-name lookup still counts as parsed.
                    if (Counts[id][CountTracking.BadXml] == 0)
                    {
                        // Source pieces are the trimmed, non-blank text nodes under the topic's
                        // Text; they are then cut at variable tokens so each fixed part compares
                        // on its own.
                        string[] source_sentences = AuthorItConverterForm.Values(target, $"ait:Text//text()", Resolver)
                            .Where(s => { return !string.IsNullOrEmpty(s.Trim()); })
                            .Select(item => { return item.Trim(); }).ToArray();

                        source_sentences = SplitVariableText(source_sentences);
                        source_sentences = source_sentences.Select(item => { return item.Trim(); }).ToArray();
                        // Target pieces are the trimmed, non-blank text nodes of the output body,
                        // in document order.
                        string[] target_sentences = AuthorItConverterForm.Values(result, "/html/body//text()", Resolver)
                            .Where(s => { return !string.IsNullOrEmpty(s.Trim()); })
                            .Select(item => { return item.Trim(); }).ToArray();

                        // Positions in a .htm target are compared one place later than in the
                        // source; for example, a source piece at index 0 must sit at index 1 of a
                        // page, but at index 0 of a snippet.
                        int offset = 0;
                        if (target_url.EndsWith(".htm"))
                        {
                            offset = 1;
                        }

                        // A source piece missing from the target counts as dropped; a present
                        // piece counts as shifted when its first target index differs from its
                        // first source index plus the offset, so every copy of a repeated piece is
                        // judged by the first positions.
                        foreach (string sentence in source_sentences)
                        {
                            if (!target_sentences.Contains(sentence))
                            {
                                ++Counts[id][CountTracking.DroppedText];
                            }
                            if (target_sentences.Contains(sentence))
                            {
                                if (Array.IndexOf(target_sentences, sentence) != Array.IndexOf(source_sentences, sentence) + offset)
                                {
                                    ++Counts[id][CountTracking.ShiftedText];
                                }
                            }
                        }
                    }
                }

            }
            else
            {
                // With no file found all counts stay zero, so the topic gets this console line but
                // no report line.
                if (OutputTopics.Count == 0 || !OutputTopics.ContainsKey(id))
                {
                    Output.WriteLine($"Skipping {id} : '{leadTitle}'");
                }
            }
            // Only non-zero counts are named and they are joined in the order BadXml, DroppedText,
            // ShiftedText, MissingFile; for example, two dropped and one shifted piece give
            // "DroppedText:2,ShiftedText:1".
            string droppedSentences = Counts[id][CountTracking.DroppedText] > 0 ? $"{CountTracking.DroppedText}:{Counts[id][CountTracking.DroppedText]}" : string.Empty;
            string shiftedSentences = Counts[id][CountTracking.ShiftedText] > 0 ? $"{CountTracking.ShiftedText}:{Counts[id][CountTracking.ShiftedText]}" : string.Empty;
            string badXml = Counts[id][CountTracking.BadXml] > 0 ? $"{CountTracking.BadXml}:{Counts[id][CountTracking.BadXml]}" : string.Empty;
            string missingFile = Counts[id][CountTracking.MissingFile] > 0 ? $"{CountTracking.MissingFile}:{Counts[id][CountTracking.MissingFile]}" : string.Empty;
            string[] items = new string[]
            {
                badXml,
                droppedSentences,
                shiftedSentences,
                missingFile
            };
            string report = string.Join(",", items.Where(s => !string.IsNullOrEmpty(s)));
            if (!string.IsNullOrEmpty(report))
            {
                // A line reads "[ID] : file name : counts", using the name of the hinted or found
                // path even when that file is missing.
                Report.WriteLine($"[{id}] : {Path.GetFileName(target_url)} : {report}");
            }
        }

        /// <summary>
        /// Splits each piece at every distinct variable token and keeps the trimmed text between
        /// tokens, e.g. "Click &lt;Product&gt; now" gives "Click" and "now"; a piece made only of a
        /// token yields nothing, and pieces without tokens pass through trimmed.
        /// </summary>
        public static string[] SplitVariableText(string[] srcText)
        {
            List<string> splits = new List<string>();
            foreach (string sentence in srcText)
            {
                MatchCollection varMatches = Variables.Matches(sentence);
                if (varMatches.Count > 0)
                {
                    HashSet<string> matchValues = new HashSet<string>();
                    foreach (Match variable in varMatches)
                    {
                        matchValues.Add(variable.Value);
                    }
                    splits.AddRange(sentence.Split(matchValues.ToArray(), System.StringSplitOptions.RemoveEmptyEntries).Select(item => { return item.Trim(); }));
                }
                else
                {
                    splits.Add(sentence.Trim());
                }
            }
            return splits.ToArray();
        }

        /// <summary>
        /// Called before each early exit; its body is empty, so it returns at once.
        /// </summary>
        public static void DebugPause()
        {
        }
    }
}
