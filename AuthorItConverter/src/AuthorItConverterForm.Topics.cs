/*
 * Converts parts of an Author-it XML export into output files and offers lookups that read the
 * same export. Each topic is transformed on its own thread, and mAffinity limits how many run at
 * once. Books, tables of contents and glossaries are transformed on the caller's thread, and
 * glossary topics record their term and link in mTopicDefinitions. The lookups read mOutputPaths,
 * which maps object IDs to output files and must be filled before any of this runs, along with
 * mAuthorItDoc and the style caches mStyleMap and mStyleProperties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Web;
using System.Threading;
using System.Windows.Forms;
namespace AuthorItConverter
{
    public partial class AuthorItConverterForm : Form
    {
        /// <summary>
        /// Takes one slot from mAffinity and then starts a worker thread for the topic. Every exit
        /// from the worker, including the early returns and the outer catch, releases that slot and
        /// removes the worker from ActiveThreads. Without that, later topics would block in Wait
        /// for good.
        /// </summary>
        private void ProcessTopic(XPathNodeIterator xpni)
        {
            // Process runs the caller's iterator to its end once this returns, so the thread reads
            // a copy of its own.
            xpni = xpni.Clone();
            // The wait runs on the caller's thread before the worker exists, so the caller blocks
            // here when every slot is taken and resumes only when some worker releases.
            mAffinity.Wait();
            new Thread(
                delegate ()
                {
                    var current = Thread.CurrentThread;
                    // Stored under the managed thread id and removed on every exit, so
                    // ActiveThreads holds only workers that are still running.
                    ActiveThreads[current.ManagedThreadId] = current;
                    try
                    {
                        XmlDocument realized = new System.Xml.XmlDocument();
                        // Loads the topic's XML into its own document so that the relative paths
                        // below, which start at ait:Topic or ait:TitlePage, match the document
                        // element.
                        realized.LoadXml(xpni.Current.OuterXml);

                        // The ID query accepts a Topic or a TitlePage. BasedOn is read only for
                        // topics, so on a title page bases is empty and FirstOrDefault gives null.
                        string[] ids = Values(realized, "ait:Topic/ait:Object/ait:ID | ait:TitlePage/ait:Object/ait:ID");
                        string[] bases = Values(realized, "ait:Topic/ait:Object/ait:BasedOn");

                        // Skips topics whose localization ID is not the target one. It also skips
                        // topics outside the relevant books, unless they are snippets. An empty
                        // ids makes First throw, and the outer catch then releases the slot.
                        if ((HasLocID(realized) && !IsTargetLocID(realized)) ||
                           (!IsInRelevantBooks(realized) && !IsSnippet(ids.First())))
                        {
                            mAffinity.Release();
                            Thread thread;
                            ActiveThreads.TryRemove(Thread.CurrentThread.ManagedThreadId, out thread);
                            return;
                        }

                        // The ID is queued before the template check, so templates are still
                        // recorded in mOutputTopics even though no output is written for them.
                        mOutputTopics.Enqueue(ids.First());
                        string[] folders = Values(realized, "ait:Topic/ait:Object/ait:FolderID | ait:TitlePage/ait:Object/ait:FolderID");

                        // Templates stop here, before any folder is created or any file is
                        // written.
                        if (IsTemplate(realized.DocumentElement))
                        {
                            mAffinity.Release();
                            Thread thread;
                            ActiveThreads.TryRemove(Thread.CurrentThread.ManagedThreadId, out thread);
                            return;
                        }

                        // Creates the topic's folder before either transform writes into it.
                        if (folders != null && folders.Length > 0)
                        {
                            EnsureFolderExists(folders.First());
                        }

                        // A topic whose ID has no entry in mOutputPaths is logged, and nothing is
                        // written for it.
                        if (ids.Length > 0 &&
                           mOutputPaths.ContainsKey(ids.First()))
                        {
                            try
                            {
                                // A snippet that is also a topic is written twice. The first copy
                                // is an .htm page named from its title, for example "Install.htm",
                                // placed under Content in flat style or in its own folder
                                // otherwise. Its path is kept in mAlternateTopicPaths so glossary
                                // links can point to that page rather than the snippet. The second
                                // copy goes to the normal output path below.
                                if (IsSnippetAlsoATopic(ids.First(), bases.FirstOrDefault()))
                                {
                                    string folderPath = PathOption.HasFlag(PathGenerationOptions.FlatStyle) ? Path.Combine(RootFolder, "Content") : GetFolder(folders.First());
                                    string topicFile = string.Format("{0}.{1}", GetTopicTitle(ids.First()), "htm");
                                    var fullPath = Path.Combine(FixPathChars(folderPath), FixNameChars(topicFile));
                                    mAlternateTopicPaths[ids.First()] = fullPath;
                                    // mCurrentTopicPaths is updated before each transform, so this
                                    // thread's entry names the file it is writing at that moment.
                                    mCurrentTopicPaths[Thread.CurrentThread.ManagedThreadId] = fullPath;
                                    Transform(xpni, fullPath, null, ConformanceLevel.Document);
                                }
                                var parameters = new Dictionary<string, string>();
                                // Gives the stylesheet "true" or "false", because Boolean.ToString
                                // yields "True" or "False" and is then lowercased.
                                parameters["is_snippet"] = IsSnippet(ids.First()).ToString().ToLower();
                                mCurrentTopicPaths[Thread.CurrentThread.ManagedThreadId] = FixPathChars(mOutputPaths[ids.First()]);
                                Transform(xpni, FixPathChars(mOutputPaths[ids.First()]), parameters, ConformanceLevel.Document);
                            }
                            catch (Exception er)
                            {
                                // A failed transform is only logged, so the thread still checks
                                // for a glossary entry and then releases its slot.
                                Log(er);
                            }
                        }
                        else
                        {
                            Log(ids.Length > 0 ? new Exception("Could not find topic (" + ids.First() + ").") : new Exception("Could not query for id."));
                        }

                        // Runs whether or not the transform succeeded. The entry records the path
                        // that was computed, not proof that a file exists there.
                        if (bases != null &&
                            bases.Length > 0 &&
                            IsGlossaryTemplate(bases.First()))
                        {
                            //Process topic for glossary topic
                            ProcessTopicGlossaryEntry(xpni);
                        }

                        mAffinity.Release();
                        Thread temp;
                        ActiveThreads.TryRemove(current.ManagedThreadId, out temp);
                        return;
                    }
                    catch (Exception er)
                    {
                        // An error outside the transform's own handler still gives back the slot
                        // and the thread's entry, so later topics do not wait for it.
                        Log(er);
                        mAffinity.Release();
                        Thread temp;
                        ActiveThreads.TryRemove(current.ManagedThreadId, out temp);
                    }
                }).Start();
        }

        /// <summary>
        /// Writes a target file for print (PDF) and one for web (HTML5). A table-of-contents file
        /// is written once, and for the target book a per-user file names the HTML5 target as
        /// primary. All of this runs on the caller's thread.
        /// </summary>
        private void ProcessBook(XPathNodeIterator xpni)
        {
            XmlDocument realized = new System.Xml.XmlDocument();
            realized.LoadXml(xpni.Current.OuterXml);

            // Skips templates and books that are neither the target book nor among the relevant
            // books.
            if(IsTemplate(realized) || (!IsTargetBook(realized) && !IsInRelevantBooks(realized)))
            {
                return;
            }

            // Column 0 names the flag element to query, column 2 becomes the target_type
            // parameter, and column 3 is the suffix for the target file name and the HTML5 check.
            var platforms = new string [][]
            {
                new string [] { "IncludeInPrint", "PrintTitle", "PDF", "PDF" },
                new string [] { "IncludeInWeb", "WebTitle", "WebHelp2", "HTML5" }
            };


            // One dictionary serves both platforms. toc_path, once set, carries into the second
            // pass, while target_type is overwritten on each pass.
            var parameters = new Dictionary<string, string>();
            foreach (var platform in platforms)
            { 
                string[] booleans = Values(realized, string.Format("//ait:{0}",platform[0]));
                string[] ids = Values(realized, string.Format("//ait:Object/ait:ID"));
                // The indexer runs without a ContainsKey check, so the book's ID must already be
                // in mOutputPaths.
                string outloc = mOutputPaths[ids.First()];
                string[] tokens = outloc.Split(new string[] {Path.DirectorySeparatorChar.ToString()}, StringSplitOptions.RemoveEmptyEntries);
                outloc = tokens[tokens.Length-1].Replace(Path.GetExtension(tokens[tokens.Length-1]), string.Empty);
                var folder = Path.Combine(RootFolder, "Project", "Targets");
                var output = Path.Combine(folder, string.Join(".", new string[] { outloc != null && !string.IsNullOrEmpty(outloc) ? outloc + " " + platform[3] : ids.First() + " " + platform[3], "fltar" }));
                // Re-parses the book's XML into an XPathDocument so ContentsNodes can be selected
                // with the Resolver's prefixes, independent of the caller's iterator.
                var outloc_xpni = new XPathDocument(new MemoryStream(Encoding.UTF8.GetBytes(xpni.Current.OuterXml))).CreateNavigator().Select("//ait:ContentsNodes", Resolver);
                // The TOC is written at most once per book, on the first pass that finds
                // ContentsNodes. The presence of toc_path blocks later passes.
                if (!parameters.ContainsKey("toc_path") && outloc_xpni != null && outloc_xpni.Count > 0)
                {
                    // Uses the name as a format string with an empty argument, so any {0} in it is
                    // removed.
                    outloc = string.Format(outloc, string.Empty);
                    var tocfolder = Path.Combine(RootFolder, "Project", "TOCs");
                    var tocpath = Path.Combine(tocfolder,
                                              !string.IsNullOrEmpty(outloc) ? string.Format("{0}.fltoc", outloc) : string.Format("TOC{0}.fltoc", ids.First()));
                    // The relative path is taken from a file placed directly in RootFolder, so the
                    // result is relative to RootFolder. A leading "/" is added, as in the other
                    // project paths.
                    parameters["toc_path"] = string.Join(string.Empty, new string[] { "/", RelativePath(Path.Combine(RootFolder, "bogus.flprj"), tocpath) });
                    if (outloc_xpni != null && outloc_xpni.Count > 0)
                    {
                        // Positions the new iterator on its first ContentsNodes element before the
                        // transform reads its Current node.
                        outloc_xpni.MoveNext();

                        if (!Directory.Exists(tocfolder))
                        {
                            Directory.CreateDirectory(tocfolder);
                        }

                        Transform(outloc_xpni, tocpath, null, ConformanceLevel.Document);
                    }
                }
                output = string.Format(output, platform[3]);

                parameters["target_type"] = platform[2];
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // Only the target book's HTML5 pass writes the user file. An existing
                // UserData.fluser is left untouched, so a primary target chosen earlier stays.
                if (int.Parse(ids.First()) == mTargetBook && platform[3] == "HTML5")
                {
                    var user = Path.Combine(RootFolder, "Project", "Users");
                    var specuser = Path.Combine(user, Environment.UserName);

                    var ufull = Path.Combine(specuser, "UserData.fluser");

                    if (!Directory.Exists(user))
                    {
                        Directory.CreateDirectory(user);
                    }

                    if (!Directory.Exists(specuser))
                    {
                        Directory.CreateDirectory(specuser);
                    }

                    if (!File.Exists(ufull))
                    {
                        using (TextWriter tw = new StreamWriter(File.Create(ufull)))
                        {
                            // The PrimaryTarget value is the target's file name under
                            // "/Project/Targets", for example "/Project/Targets/User Guide
                            // HTML5.fltar".
                            tw.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine +
                                "<CatapultUser" + Environment.NewLine +
                                string.Format("PrimaryTarget=\"{0}\"/>", string.Join("/", new string[] { string.Empty, "Project", "Targets", output.Substring(output.LastIndexOf(Path.DirectorySeparatorChar) + 1) })));
                        }
                    }
                }

                // Transforms the whole book into the target file, passing target_type and any
                // toc_path.
                Transform(xpni, output, parameters, ConformanceLevel.Document);
            }
        }

        /// <summary>
        /// A folder that cannot be created is only logged, so the caller goes on to its transform
        /// anyway.
        /// </summary>
        private void EnsureFolderExists(string fid)
        {
            var fpath = GetFolder(fid);
            if (!Directory.Exists(fpath))
            {
                try
                {
                    Directory.CreateDirectory(fpath);
                }
                catch (Exception er)
                {
                    Log(er);
                }
            }
        }
        /// <summary>
        /// Applies the same localization filter as topics but no book filter. "//ait:ID" takes the
        /// first ID in document order anywhere inside the element.
        /// </summary>
        private void ProcessTableOfContents(XPathNodeIterator xpni)
        {
            XmlDocument realized = new System.Xml.XmlDocument();
            realized.LoadXml(xpni.Current.OuterXml);
            if (HasLocID(realized) && !IsTargetLocID(realized))
            {
                return;
            }

            string[] ids = Values(realized, "//ait:ID");
            if (mOutputPaths.ContainsKey(ids.First()))
            {
                Transform(xpni, mOutputPaths[ids.First()], null, ConformanceLevel.Document);
            }
            else
            {
                Log(new Exception(string.Format("Could not find TableOfContents path for id {0}", (ids.First()))));
            }
        }


        /// <summary>
        /// Maps a glossary topic's first heading to the project-relative path of its output. The
        /// union query returns headings in document order, so the first All, PrintHeading,
        /// HelpHeading or WebHeading present wins. A later topic with the same term overwrites the
        /// earlier one.
        /// </summary>
        private void ProcessTopicGlossaryEntry(XPathNodeIterator xpni)
        {
            XmlDocument realized = new System.Xml.XmlDocument();
            realized.LoadXml(xpni.Current.OuterXml);

            string[] ids = Values(realized, "ait:Topic/ait:Object/ait:ID");
            string[] terms = Values(realized, "ait:Topic/ait:Headings/ait:All|ait:Topic/ait:Headings/ait:PrintHeading|ait:Topic/ait:Headings/ait:HelpHeading|ait:Topic/ait:Headings/ait:WebHeading");
            // A topic with no output path has no page for the definition to link to.
            if (!mOutputPaths.ContainsKey(ids.First()))
            {
                return;
            }
            string dpath = mOutputPaths[ids.First()];
            // A file name placed directly in RootFolder gives a base, so the relative paths below
            // come out relative to the project root.
            string bogus = Path.Combine(RootFolder, "bogus.flprj");
            string rpath = RelativePathFromPath(bogus, dpath);

            if (terms != null &&
                terms.Length > 0)
            {
                // A snippet output (.flsnp) that also got a separate .htm page in ProcessTopic is
                // linked through that page instead.
                if (Path.GetExtension(rpath) == ".flsnp" && mAlternateTopicPaths.ContainsKey(ids.First()))
                {
                    rpath = RelativePathFromPath(bogus, mAlternateTopicPaths[ids.First()]);
                }

                mTopicDefinitions[terms.First()] = rpath;
            }
        }

        /// <summary>
        /// glossaryPrefix is the glossary's output file name without its extension. The Glossaries
        /// folder is created even when the ID has no output path and only a log entry follows.
        /// </summary>
        private void ProcessGlossary(XPathNodeIterator xpni)
        {
            XmlDocument realized = new System.Xml.XmlDocument();
            realized.LoadXml(xpni.Current.OuterXml);
            if (IsTemplate(realized))
            {
                return;
            }

            string[] ids = Values(realized, "//ait:ID");

            string gPrefix = GetTopicTitle(ids.First());
            var parameters = new Dictionary<string, string>();
            parameters["glossaryPrefix"] = gPrefix;

            string gfolderPath = Path.Combine(RootFolder, "Project", "Glossaries");
            if (!Directory.Exists(gfolderPath))
            {
                Directory.CreateDirectory(gfolderPath);
            }

            if (mOutputPaths.ContainsKey(ids.First()))
            {
                Transform(xpni, mOutputPaths[ids.First()], parameters, ConformanceLevel.Document);
            }
            else
            {
                Log(new Exception(string.Format("Could not find TableOfContents path for id {0}", (ids.First()))));
            }
        }

        /// <summary>
        /// Finds the child node IDs under the ContentsNodes node with the given id in any Book.
        /// Each ID becomes a text node after a br element, and the returned iterator walks those
        /// text nodes, one per ID. When nothing matches, the iterator is empty.
        /// </summary>
        public XPathNodeIterator GetContentChildren(string glossaryId)
        {
            string[] ids = Values(mAuthorItDoc, string.Format("/ait:AuthorIT/ait:Objects/ait:Book/ait:ContentsNodes//ait:Node[@id = '{0}']/ait:ChildNodes/ait:Node/@id", glossaryId));

            XElement div = new XElement("div");
            foreach (string id in ids)
            {
                div.Add(new XElement("br"));
                div.Add(new XText(id));
            }

            return CreateIterator(div, "child::text()");
        }
        /// <summary>
        /// Gives the output file name without its last extension. For example, ".../Content/Getting
        /// Started.htm" gives "Getting Started" and "a.b.htm" gives "a.b". The result is empty when
        /// there is no output path or the name has no dot.
        /// </summary>
        public string GetTopicTitle(string id)
        {
            return GetTopicTitle(id, false);
        }
        public string GetTopicTitle(string id, bool pristine)
        {
            if (!pristine)
            {
                string outloc = mOutputPaths.ContainsKey(id) ? mOutputPaths[id] : string.Empty;
                string[] tokens = outloc.Split(new string[] { Path.DirectorySeparatorChar.ToString() }, StringSplitOptions.RemoveEmptyEntries);

                if (tokens.Length > 0)
                {
                    string[] fileparts = tokens[tokens.Length - 1].Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    if (fileparts != null && fileparts.Length > 1)
                    {
                        return string.Join(".", fileparts, 0, fileparts.Length - 1);
                    }
                }
            }
            else
            {
                // The pristine form returns the first non-empty All, PrintHeading, HelpHeading or
                // WebHeading text of the topic. If there is none, it falls back to the file-name
                // form above.
                var headings = Values(mAuthorItDoc, string.Format("/ait:AuthorIT/ait:Objects/ait:Topic[ait:Object/ait:ID/text() = '{0}']/ait:Headings/*[string-length(self::ait:All/text()) > 0 or string-length(self::ait:PrintHeading/text()) > 0 or string-length(self::ait:HelpHeading/text()) > 0 or string-length(self::ait:WebHeading/text()) > 0]", id));
                headings = headings.Where(item => !string.IsNullOrEmpty(item)).ToArray();
                if (headings.Count() > 0 && !headings.First().Equals(string.Empty))
                {
                    return headings.First();
                }

                return GetTopicTitle(id);
            }
            return string.Empty;
        }
        /// <summary>
        /// Prefers the book's own output file name with "fltar" replaced by "fltoc", so "User
        /// Guide.fltar" gives "/Project/TOCs/User Guide.fltoc". Without an output path it builds
        /// the name from the book title, and with neither it returns an empty string.
        /// </summary>
        public string GetBookTocPath(string id)
        {
            string xpath = string.Format("/ait:AuthorIT/ait:Objects/ait:Book[ait:Object/ait:ID/text() = '{0}']", id);
            XmlNodeList books = mAuthorItDoc.SelectNodes(xpath, Resolver);
            if (mOutputPaths.ContainsKey(id))
            {
                return string.Join("/", new string[] { string.Empty, "Project", "TOCs", Path.GetFileName(mOutputPaths[id]).Replace("fltar","fltoc") });
            }

            if (books.Count > 0)
            {
                return string.Join("/", new string[] { "", "Project", "TOCs", string.Join(".", new string[] { GetBookTitle(books.Item(0)), "fltoc" }) });
            }


            return string.Empty;
        }

        public string GetBookTitle(string id)
        {
            string xpath = string.Format("/ait:AuthorIT/ait:Objects/ait:Book[ait:Object/ait:ID/text() = '{0}']", id);
            XmlNodeList books = mAuthorItDoc.SelectNodes(xpath, Resolver);

            if (books.Count > 0)
            {
                return GetBookTitle(books.Item(0));
            }

            return string.Empty;
        }

        /// <summary>
        /// Picks the first Description that has no invalid file-name character. Failing that, it
        /// strips those characters from the first non-empty Description, and with no usable
        /// Description it falls back to "Book&lt;id&gt;".
        /// </summary>
        private string GetBookTitle(XmlNode book)
        {
            string title = string.Empty;
            string[] titles = Values(book, "ait:Object/ait:Description");
            string [] ids = Values(book, "ait:Object/ait:ID");

            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (string temp in titles)
            {
                bool contains = false;
                foreach (char ichar in invalidChars)
                {
                    if (temp.Contains(ichar))
                    {
                        contains = true;
                        break;
                    }
                }

                if (!contains)
                {
                    title = temp;
                    break;
                }
            }

            if (string.IsNullOrEmpty(title) &&
                titles.Length > 0 &&
                !string.IsNullOrEmpty(titles[0]))
            {
                title = titles.First();
            }

            if (string.IsNullOrEmpty(title))
            {
                title = string.Format("Book{0}", ids.First());
            }
            else
            {
                // Each invalid character is removed through Regex.Replace. The regex
                // metacharacters among them, * ? \ and |, are escaped first. So where ':' is
                // invalid, "Guide: Part 1" becomes "Guide Part 1".
                foreach (var ichar in invalidChars)
                {
                    string expression = ichar.ToString();
                    if (expression.Equals("*") ||
                        expression.Equals("?") ||
                        expression.Equals("\\") ||
                        expression.Equals("|"))
                    {
                        expression = string.Format("\\{0}", expression);
                    }
                    title = Regex.Replace(title, expression, string.Empty);
                }
            }
            return title;
        }
        /// <summary>
        /// Treats a property as overridden when it differs from the based-on style's value for the
        /// same property, or from the mapping table's column 2. A based-on value of "0" means no
        /// parent style. The parent comparison is case-sensitive and the table comparison is not.
        /// An empty value is never overridden, whatever the earlier checks found.
        /// </summary>
        public bool IsOverriddenProperty(string prop, string value, string id)
        {
            bool overridden = false;

            string[] basedOn = Values(mAuthorItDoc, string.Format("/ait:AuthorIT/ait:Objects/ait:Style/ait:Object[ait:ID/text() = '{0}']/ait:BasedOn", id));
            // basedOn[0] assumes the style with this ID exists; an unknown ID leaves the array
            // empty.
            if (!basedOn[0].Equals("0"))
            {
                string[] styles = Values(mAuthorItDoc, string.Format("/ait:AuthorIT/ait:Objects/ait:Style[ait:Object[ait:ID/text() = '{0}']]/ait:{1}", basedOn[0], prop));
                overridden |= (styles.Length == 0 || string.IsNullOrEmpty(styles[0])) || !styles[0].Equals(value);
            }

            var mapping = mcStyleMappingTable.Where(item =>
            {
                return item[0].Equals(prop);
            }).Select(item =>
            {
                return item[2];
            });

            overridden |= mapping.Count() > 0 && (mapping.First() == null || !mapping.First().ToLower().Equals(value.ToLower()));
            overridden &= !string.IsNullOrEmpty(value);
            return overridden;
        }

        /// <summary>
        /// Returns column 1 of the first mapping row whose column 0 equals the name, or an empty
        /// string when no row matches.
        /// </summary>
        public string GetStylePropertyName(string name)
        {
            var mapping = mcStyleMappingTable.Where(item =>
            {
                return item[0].Equals(name);
            }).Select(item =>
            {
                return item[1];
            });

            if (mapping != null && mapping.Count() > 0)
            {
                return mapping.First();
            }

            return string.Empty;
        }
        public bool HasStyleName(string id)
        {
            return !string.IsNullOrEmpty(GetStyleName(id));
        }

        /// <summary>
        /// Reads only the cached map and never the document, returning an empty string when either
        /// key is absent.
        /// </summary>
        protected string GetStyleValue(string id, string key)
        {
            if (mStyleMap.ContainsKey(id) && mStyleMap[id].ContainsKey(key))
            {
                return mStyleMap[id][key];
            }
            return string.Empty;
        }
        /// <summary>
        /// The fallback returns the raw StyleName text from the document. It does not apply the
        /// filtering and lowercasing that the private overload stores in the cache.
        /// </summary>
        public string GetStyleName(string id)
        {
            if (mStyleMap.ContainsKey(id))
            {
                if (mStyleMap[id].ContainsKey("StyleName"))
                    return mStyleMap[id]["StyleName"];
            }
            XmlNode style = mAuthorItDoc.SelectSingleNode(string.Format("/ait:AuthorIT/ait:Objects/ait:Style[ait:Object[ait:ID/text() = '{0}']]/ait:StyleName", id), Resolver);
            return style != null ? style.InnerText : string.Empty;
        }

        /// <summary>
        /// A cached or stored value that is not an integer makes int.Parse throw. A missing style
        /// gives 0.
        /// </summary>
        public int GetStyleListLevel(string id)
        {
            if (mStyleMap.ContainsKey(id))
            {
                if (mStyleMap[id].ContainsKey("OutlineLevel"))
                        return int.Parse(mStyleMap[id]["OutlineLevel"]);
            }
            XmlNode style = mAuthorItDoc.SelectSingleNode(string.Format("/ait:AuthorIT/ait:Objects/ait:Style[ait:Object[ait:ID/text() = '{0}']]/ait:OutlineLevel", id), Resolver);
            
            return style != null ? int.Parse(style.InnerText) : 0;
        }
        public int GetStyleListNumbering(string id)
        {
            if (mStyleMap.ContainsKey(id))
            {
                if (mStyleMap[id].ContainsKey("Numbering"))
                    return int.Parse(mStyleMap[id]["Numbering"]);
            }
            XmlNode style = mAuthorItDoc.SelectSingleNode(string.Format("/ait:AuthorIT/ait:Objects/ait:Style[ait:Object[ait:ID/text() = '{0}']]/ait:Numbering", id), Resolver);
            return style != null ? int.Parse(style.InnerText) : 0;
        }
        /// <summary>
        /// Builds a class-safe name from PrintStyleName or StyleName, whichever comes first in the
        /// document. Spaces, brackets, &amp;, ;, periods and commas are removed and the result is
        /// lowercased, so "Heading 1 (Bold)" becomes "heading1bold". Without a name it uses
        /// "style&lt;id&gt;". The name is cached in mStyleMap[id], which must already exist.
        /// </summary>
        private string GetStyleName(XmlNode selStyle)
        {
            string[] printName = Values(selStyle, "ait:PrintStyleName|ait:StyleName");
            string[] ids = Values(selStyle, "ait:Object/ait:ID");
            var filter = new char[] { ' ', '(', ')', '&', ';', '.', ',' };
            if (printName.Length > 0 && !string.IsNullOrEmpty(printName.First()))
            {
                mStyleMap[ids.First()]["StyleName"] = new string(printName.First().Where(c => !filter.Contains(c)).ToArray()).ToLower();
            }
            else
            {
                mStyleMap[ids.First()]["StyleName"] = string.Format("style{0}", ids.First()).ToLower();
            }

            return mStyleMap[ids.First()]["StyleName"];
        }
        public XPathNodeIterator WrapKeywords(string text, string id)
        {
            // A Stack built from a sequence pushes the items in order, so the last keyword
            // returned by GetKeywords is on top.
            return WrapKeywords(text, id, new Stack<string>(GetKeywords(id)));
        }
        /// <summary>
        /// Moves both iterators to their first node, then collects the variable's Value and
        /// ListOfValues items. Each distinct value is expanded through PermuteVariableString
        /// against the other variables, and every result becomes a text node after a p element.
        /// Exact repeats of a value are skipped.
        /// </summary>
        public XPathNodeIterator Permutations(XPathNodeIterator variable, XPathNodeIterator variables)
        {
            variables.MoveNext();
            variable.MoveNext();
            XElement div = new XElement("div");
            XmlDocument realized = new System.Xml.XmlDocument();
            realized.LoadXml(variable.Current.OuterXml);

            var values = Values(realized, "ait:Variable/ait:Value|ait:Variable/ait:ListOfValues/ait:Item");
            List <String> seen = new List<String>();
            foreach (var value in values)
            {
                if(!seen.Contains(value))
                {
                    seen.Add(value);
                    foreach (var newVal in PermuteVariableString(value, variables))
                    {
                        div.Add(new XElement("p"));
                        div.Add(new XText(newVal));
                    }
                }

            
            }
            
            var resultant = CreateIterator(div, "child::text()");

            Log(LogLevel.Info, "Created {0} permutations, transforming into variables...", new object[] { resultant.Count });

            return resultant;
        }
        public bool IsApplicableVariable(string var)
        {
            return mApplicableVariables.Contains(var);
        }
        /// <summary>
        /// Returns a copy of the first topic with the given ID, with Headings removed, so a caller
        /// gets the body without the title. The result is null when no topic has that ID. The topic
        /// is expected to have a Headings child.
        /// </summary>
        public XPathNodeIterator GetExternalText(string id)
        {
            XmlNodeList overrides = mAuthorItDoc.SelectNodes(string.Format("/ait:AuthorIT/ait:Objects/ait:Topic[ait:Object[ait:ID = '{0}']]", id), Resolver);
            XPathNodeIterator xpni = null;
            if (overrides.Count > 0)
            {
                XElement tempTopic = XElement.Parse(overrides.Item(0).OuterXml);
                tempTopic.XPathSelectElement("ait:Headings", Resolver).Remove();
                xpni = CreateIterator(tempTopic, ".");
            }
            return xpni;
        }
        /// <summary>
        /// Turns one Author-it style property into a CSS property and stores it in
        /// mStyleProperties. Mapping table columns are: 0 the Author-it name, 1 the CSS name, 3
        /// pipe-separated enumerated values, and 4 a default or format string. It always returns an
        /// empty string, and any exception is logged.
        /// </summary>
        public string PushStyleProperty(string id, string prop, string value)
        {
            try
            {
                var mapping = mcStyleMappingTable.Where(item =>
                {
                    return prop.Equals(item[0]);
                }).Select(item =>
                {
                    return item[1];
                });

                var defaults = mcStyleMappingTable.Where(item =>
                {
                    return prop.Equals(item[0]);
                }).Select(item =>
                {
                    return item[4];
                });

                var postfixes = mcStyleMappingTable.Where(item =>
                {
                    return prop.Equals(item[0]);
                }).Select(item =>
                {
                    return item[3];
                });

                var real_value = CondenseSuffix(value);
                if (mapping.Count() > 0)
                {
                    // An empty CSS name marks a flag property. A value of "True" stores the
                    // column-4 default, while false or unparsable text stores nothing.
                    if (string.IsNullOrEmpty(mapping.First()))
                    {
                        bool flag = false;
                        try
                        {
                            flag = bool.Parse(value);
                        }
                        catch (Exception)
                        {

                        }
                        if (!flag)
                        {
                            return string.Empty;
                        }
                        else
                        {
                            real_value = defaults.First();
                        }
                    }
                    else if (mStyleProperties.ContainsKey(mapping.First())
                        && !mapping.First().Equals("font-size")
                        && !mapping.First().Equals("font-family")
                        && !LIST_PROPS.Contains(mapping.First()))
                    {
                        // For properties already set, other than font-size, font-family and list
                        // properties, the new value is appended. For example, "underline" followed
                        // by "line-through" gives "underline line-through".
                        real_value = string.Format("{0} {1}", mStyleProperties[mapping.First()], real_value);
                    }
                    else
                    {
                        // Only the first matching rule applies. A format in column 4 wraps the
                        // value, so "{0}pt" with 12 gives "12pt". Colors parse the original value
                        // as an integer and print six hex digits, so 255 gives "#0000FF". Inherit
                        // and initial map to their CSS keywords. Spaced values of listed
                        // properties are quoted. Brackets are removed except in url().
                        int val = 0;
                        if (!string.IsNullOrEmpty(defaults.First()))
                        {
                            real_value = string.Format(defaults.First(), real_value);
                        }
                        else if (mapping.First().IndexOf("color") >= 0)
                        {
                            real_value = (int.Parse(value).ToString("X6"));
                            real_value = (@"#" + real_value);
                        }
                        else if (real_value.Equals(AIT_INHERIT))
                        {
                            real_value = CSS_INHERIT;
                        }
                        else if (real_value.Equals(AIT_INITIAL))
                        {
                            real_value = CSS_INITIAL;
                        }
                        // carefully wrap these values in quotes
                        else if (real_value.Contains(" ") && QUOTE_SPACES_OF.Contains(mapping.First()))
                        {
                            real_value = string.Format("\"{0}\"", real_value);
                        }
                        // handle oblique values
                        else if (real_value.Contains("(") && real_value.Contains(")") && !real_value.StartsWith("url("))
                        {
                            real_value = real_value.Replace("(", string.Empty).Replace(")", string.Empty);
                        }
                        // calculate enumerated values
                        else if (int.TryParse(real_value, out val) && val > -1 && postfixes.Count() > 0 && postfixes.First() != null)
                        {
                            var split = (postfixes.First()).Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                            if (split.Count() > val)
                            {
                                real_value = split.ToArray()[val];
                            }
                        }
                    }

                    // Initial and empty results are not stored, so any earlier value for the
                    // property stays.
                    if (!real_value.Equals(CSS_INITIAL) && !real_value.Equals(string.Empty))
                    {
                        // When the CSS name is null, the value is stored under the Author-it
                        // property name instead.
                        if (mapping.First() != null)
                        {
                            mStyleProperties[mapping.First()] = real_value.ToLower();
                        }
                        else
                        {
                            mStyleProperties[prop] = real_value.ToLower();
                        }
                    }
                }

                // Numbering is checked even without a mapping row. It compares real_value as the
                // steps above left it: 4 clears the list marker, and 3 picks disc when the style's
                // Bullet entry is "1" and square otherwise.
                if (prop == "Numbering")
                {
                    if (real_value == "4")
                    {
                        mStyleProperties["list-style-type"] = "none";
                    }

                    if (real_value == "3")
                    {
                        string val = mStyleMap[id]["Bullet"];
                        if (val != null && val == "1")
                        {
                            mStyleProperties["list-style-type"] = "disc";
                        }
                        else
                        {
                            mStyleProperties["list-style-type"] = "square";
                        }
                    }
                }
            }
            catch (Exception er)
            {
                Log(er);
            }
            return string.Empty;
        }
    }
}
