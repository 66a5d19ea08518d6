/*
 * Reads an AuthorIT XML export to prepare a conversion: it picks a project folder, fills and
 * selects the target book, and tests topics, books and folders in the loaded document
 * mAuthorItDoc. SetDefaultBook does its UI updates through SafeInvoke, which waits for the form's
 * window handle and then runs the update on the UI thread. The predicates and lookups query
 * mAuthorItDoc with XPath, using the "ait" prefix resolved by Resolver. The variable helpers
 * expand "<name>" placeholders into every combination of their values. The path helpers map object
 * IDs to files through mOutputPaths and mFolderPaths and turn them into relative links or MadCap
 * keyword markup.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Web;

namespace AuthorItConverter
{
    public partial class AuthorItConverterForm : Form
    {
        /// <summary>
        /// Chooses a project folder that does not exist yet, then fills the book combo from the
        /// export and selects a book. Combo changes go through SafeInvoke, so the method works from
        /// any thread.
        /// </summary>
        private void SetDefaultBook()
        {
            // The Personal special folder is the user's documents folder. It is created if missing
            // so that the existence checks below run against a real parent.
            var myprojects = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Projects");
            if (!Directory.Exists(myprojects))
                Directory.CreateDirectory(myprojects);
            var project = Path.Combine(myprojects, Path.GetFileNameWithoutExtension(AuthorItFile));
            var x = 1;
            // Appends a growing counter until the name is free. For example, with export
            // "Guide.xml" and an existing "Guide", the folder becomes "Guide1", or "Guide2" if
            // that exists too.
            while (Directory.Exists(project))
            {
                project = Path.Combine(myprojects, Path.GetFileNameWithoutExtension(AuthorItFile)+x);
                ++x;
            }
            SafeInvoke(new Action(() =>
            {
                // With a command config, the root folder text is left untouched. If the box
                // already holds a path, only its last segment is swapped for the export name and
                // the parent is kept, without the numeric suffix found above.
                if (mCommandConfig == null)
                {
                    if (string.IsNullOrEmpty(mRootFolderText.Text))
                        mRootFolderText.Text = project;
                    else
                        mRootFolderText.Text = Path.Combine(mRootFolderText.Text.Substring(0,mRootFolderText.Text.LastIndexOf(Path.DirectorySeparatorChar)), Path.GetFileNameWithoutExtension(AuthorItFile));
                }
                // Clearing first keeps repeated calls from piling up duplicate books in the combo.
                mTargetOverrideCombo.Items.Clear();
            }));
            if (File.Exists(mAuthorItFileText.Text))
            {
                var doc = new XmlDocument();
                // With no resolver, loading fetches no external DTDs or entities.
                doc.XmlResolver = null;
                try
                {
                    doc.Load(mAuthorItFileText.Text);
                    // Each Book object becomes a BookItem that goes into both the combo and a
                    // local list. The selection step below finds the same instance in the list by
                    // ID and hands it to the combo.
                    var bookNodes = doc.SelectNodes("/ait:AuthorIT/ait:Objects/ait:Book", Resolver);
                    var bookItems = new List<BookItem>();
                    foreach (XmlNode book in bookNodes)
                    {
                        var id = book.SelectSingleNode("ait:Object/ait:ID", Resolver).InnerText;
                        var title = GetBookTitle(book);
                        // A non-numeric ID makes int.Parse throw, which ends the whole load in the
                        // outer catch.
                        var item = new BookItem{ Id=int.Parse(id), Title=title };
                        SafeInvoke(new Action(() => { mTargetOverrideCombo.Items.Add(item); }));
                        bookItems.Add(item);
                    }
                    // The publish job's book IDs are the default choice when no command-line book
                    // matches.
                    var bookIds = Values(doc, "/ait:AuthorIT/ait:Information/ait:PublishJob/ait:BookID", log:true);
                    // A command-line Book value is first matched against book descriptions, then
                    // against book ID text. Any hit replaces the publish-job list. For example,
                    // Book "42" with no description "42" still picks the book whose ID is 42.
                    if (mCommandConfig != null && !string.IsNullOrEmpty(mCommandConfig.Book))
                    {
                        try
                        {
                            // The name is compared here, not pasted into the query, so any text
                            // in it is taken as it is.
                            var book = bookNodes.Cast<XmlNode>().Where(b => Values(b, "ait:Object/ait:Description/text()", log:true).Contains(mCommandConfig.Book)).SelectMany(b => Values(b, "ait:Object/ait:ID", log:true)).ToArray();
                            if (book.Count() > 0)
                                bookIds = book;
                            else
                            {
                                book = bookNodes.Cast<XmlNode>().SelectMany(b => Values(b, "ait:Object/ait:ID/text()", log:true)).Where(id => id == mCommandConfig.Book).ToArray();
                                if (book.Count() > 0)
                                    bookIds = book;
                            }
                        }
                        catch (Exception) { }
                    }
                    // Only the first ID is used. If no BookItem has that ID, First throws and the
                    // outer catch leaves the selection unchanged. With no IDs at all, the first
                    // combo item is chosen.
                    if (bookIds.Count() > 0)
                    {
                        var sel = int.Parse(bookIds.First());
                        var book = bookItems.Where(item => item.Id.Equals(sel)).First();
                        SafeInvoke(new Action(() => { mTargetOverrideCombo.SelectedItem = book; }));
                    } else
                        SafeInvoke(new Action(() => { mTargetOverrideCombo.SelectedItem = mTargetOverrideCombo.Items[0]; }));
                } 
                catch (Exception ex)
                {

                }
            }
        }

        /// <summary>
        /// Polls every 100 ms until the form is visible or has a handle, because Invoke needs a
        /// handle. Invoke blocks until the delegate has run on the UI thread. Otherwise
        /// DynamicInvoke runs it directly with no arguments, so the delegate must take none.
        /// </summary>
        private void SafeInvoke(Delegate invoke)
        {
            while (!Visible && !IsHandleCreated)
                Thread.Sleep(100);
            if (InvokeRequired)
                Invoke(invoke);
            else
                invoke.DynamicInvoke(null);
        }

        /// <summary>
        /// Only checks that both brackets occur anywhere, in any order. For example, "a&gt;b&lt;c"
        /// counts as having a variable.
        /// </summary>
        private bool HasVariable(string data)
        {
            return data.Contains("<") && data.Contains(">");
        }

        /// <summary>
        /// True only when the file parses and has exactly one AuthorIT root in the ait namespace.
        /// Any load or parse error gives false.
        /// </summary>
        private bool IsAuthorItFile(string xmlFile)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(xmlFile);
                return doc.SelectNodes("/ait:AuthorIT", Resolver).Count == 1;
            } catch (Exception ex)
            {
                return false;
            }
        }

        private void EnableConversion()
        {
            // The whole file is loaded again on every call.
            mConvertButton.Enabled = !string.IsNullOrEmpty(AuthorItFile) && IsAuthorItFile(AuthorItFile);
        }

        /// <summary>
        /// A folder bears topics when at least one of its topics has an ID that is not used as a
        /// snippet. Topics without an ID are skipped.
        /// </summary>
        private bool IsTopicBearing(string fid)
        {
            var topics = mAuthorItDoc.SelectNodes(string.Format("/ait:AuthorIT/ait:Objects/ait:Topic[ait:Object/ait:FolderID/text() = '{0}']", fid), Resolver);
            if (topics.Count == 0)
                return false;
            foreach (XmlNode topic in topics)
            {
                var topicIDs = Values(topic, "ait:Object/ait:ID", log:true);
                if (topicIDs.Length > 0)
                {
                    var topicID = topicIDs[0];
                    if (!IsSnippet(topicID))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any text that parses as an unsigned 64-bit integer counts as an ID. Paths, negative
        /// numbers and empty strings do not. For example, "1234" is an ID and "C:\x" is not.
        /// </summary>
        private bool IsId(string idOrPath)
        {
            ulong id;
            return ulong.TryParse(idOrPath, out id);
        }

        /// <summary>
        /// A topic is a snippet when a tref element with this id appears at any depth inside any
        /// topic's Text.
        /// </summary>
        private bool IsSnippet(string id)
        {
            return mAuthorItDoc.SelectNodes(string.Format("/ait:AuthorIT/ait:Objects/ait:Topic/ait:Text//ait:tref[@id='{0}']", id), Resolver).Count > 0;
        }

        /// <summary>
        /// The snippet also stands as a topic if one of three things holds: it appears as a Node in
        /// any book's contents tree, it has a non-empty HelpContextString, or its BasedOn value
        /// names a glossary template.
        /// </summary>
        private bool IsSnippetAlsoATopic(string id, string basedOn)
        {
            var bookNodes = mAuthorItDoc.SelectNodes(string.Format("/ait:AuthorIT/ait:Objects/ait:Book/ait:ContentsNodes//ait:Node[@id='{0}']", id), Resolver);
            var helpcontextString = Values(mAuthorItDoc, string.Format("/ait:AuthorIT/ait:Objects/ait:Topic[ait:Object/ait:ID/text() ='{0}']/ait:HelpContextString", id), log:true);
            if (bookNodes.Count > 0 || (helpcontextString.Length > 0 && !string.IsNullOrEmpty(helpcontextString.First())))
                return true;
            return !string.IsNullOrEmpty(basedOn) && IsGlossaryTemplate(basedOn);
        }

        private bool IsTemplate(XmlNode obj)
        {
            bool isTemplate = false;
            // The union covers both kinds of input. For a document, the first branch reaches the
            // root element's Object. For an element, the second branch reaches its own Object.
            // Only "true" in any letter case parses as true; anything else leaves the result
            // false.
            var templates = Values(obj, string.Format("ait:{0}/ait:Object/ait:IsTemplate|ait:Object/ait:IsTemplate", obj is XmlDocument ? (obj as XmlDocument).DocumentElement.Name : (obj as XmlElement).Name));
            if (templates.Length > 0 && !string.IsNullOrEmpty(templates[0]))
            {
                isTemplate = false;
                bool.TryParse(templates[0], out isTemplate);
            }
            return isTemplate;
        }

        private bool HasLocID(XmlNode obj)
        {
            // The mere presence of a LocID element counts, even if its text is empty.
            bool hasLocId = false;
            var ids = Values(obj, string.Format("ait:{0}/ait:Object/ait:LocID|ait:Object/ait:LocID", obj is XmlDocument ? (obj as XmlDocument).DocumentElement.Name : (obj as XmlElement).Name));
            if (ids != null && ids.Length > 0)
                hasLocId = true;
            return hasLocId;
        }

        private bool HasContentNodes(XmlNode book)
        {
            bool hasContentNodes = false;
            // The same document-or-element union is used, here for the book's contents Node
            // children.
            var nodes = book.SelectNodes(string.Format("ait:{0}/ait:ContentsNodes/ait:Node|ait:ContentsNodes/ait:Node", book is XmlDocument ? (book as XmlDocument).DocumentElement.Name : (book as XmlElement).Name), Resolver);
            if (nodes != null && nodes.Count > 0)
                hasContentNodes = true;
            return hasContentNodes;
        }

        private bool IsTargetLocID(XmlNode obj)
        {
            // An object without a LocID counts as matching the target. When it has one, it must
            // equal mTargetLocID, and non-numeric text throws FormatException.
            bool targetLocID = true;
            var locId = Values(obj, string.Format("ait:{0}/ait:Object/ait:LocID|ait:Object/ait:LocID", obj is XmlDocument ? (obj as XmlDocument).DocumentElement.Name : (obj as XmlElement).Name));
            if (locId != null && locId.Length > 0)
                targetLocID = int.Parse(locId.First()) == mTargetLocID;
            return targetLocID;
        }

        private bool IsInBook(int book, XmlNode obj)
        {
            // Finds the book by numeric ID. An unknown ID gives false instead of throwing.
            var books = mAuthorItDoc.SelectNodes(string.Format("/ait:AuthorIT/ait:Objects/ait:Book[ait:Object/ait:ID/text() = '{0}']", book), Resolver);
            return books.Count>0 && IsInBook(books[0], obj);
        }

        private bool IsInBook(XmlNode book, XmlNode obj)
        {
            // Uses the object's first ID, which must appear as an id attribute on some Node at any
            // depth of the book's contents. First throws when the object has no ID.
            var id = Values(obj, string.Format("ait:{0}/ait:Object/ait:ID|ait:Object/ait:ID", obj is XmlDocument ? (obj as XmlDocument).DocumentElement.Name : (obj as XmlElement).Name));
            return book.SelectNodes(string.Format("ait:ContentsNodes//ait:Node[@id = '{0}']", id.First()), Resolver).Count > 0;
        }

        public bool IsRelevantBook(string id)
        {
            // Keys of mRelevantBooks are numeric book IDs, so non-numeric input throws.
            return mRelevantBooks.ContainsKey(int.Parse(id));
        }

        private bool IsInRelevantBooks(XmlNode obj)
        {
            var inRelevant = false;
            // Stops at the first relevant book that contains the object.
            foreach (var book in mRelevantBooks.Keys)
            {
                if (IsInBook(mRelevantBooks[book], obj))
                {
                    inRelevant = true;
                    break;
                }
            }
            return inRelevant;
        }

        private bool IsInTargetBook(XmlNode obj)
        {
            return IsInBook(mTargetBook, obj);
        }


        private bool IsTargetBook(XmlNode obj)
        {
            var id = Values(obj, string.Format("ait:{0}/ait:Object/ait:ID|ait:Object/ait:ID", obj is XmlDocument ? (obj as XmlDocument).DocumentElement.Name : (obj as XmlElement).Name));
            // Compares the object's first ID with mTargetBook. An object without an ID throws.
            return int.Parse(id.First()) == mTargetBook;
        }

        public bool IsGlossaryTemplate(string id)
        {
            // The ID is pasted into the query. The description must start with "Glossary Term
            // Template", compared case-sensitively.
            var descriptions = Values(mAuthorItDoc, "/ait:AuthorIT/ait:Objects/ait:Topic[ait:Object/ait:ID/text() = '" + id + "']/ait:Object/ait:Description", log:true);
            return descriptions != null && descriptions.Length > 0 && descriptions.First().StartsWith("Glossary Term Template");
        }

        public bool IsHeading(string id)
        {
            // Looks up a Style object, not a topic. It counts as a heading when its description
            // starts with "Table Heading".
            var style = Values(mAuthorItDoc, "/ait:AuthorIT/ait:Objects/ait:Style[ait:Object/ait:ID/text() = '" + id + "']/ait:Object/ait:Description", log:true);
            return style != null && style.Length > 0 && style.First().StartsWith("Table Heading");
        }

        public string GetContentLink(string id)
        {
            // An alternate path wins over the output path. An ID in neither map throws
            // KeyNotFoundException.
            var contentPath = mAlternateTopicPaths.ContainsKey(id) ? mAlternateTopicPaths[id] : mOutputPaths[id];
            // Resolving against a file inside RootFolder makes the link relative to RootFolder.
            // For example, RootFolder C:\P and content C:\P\Content\a.htm give "Content/a.htm",
            // returned as "/Content/a.htm".
            var link = RelativePathFromPath(Path.Combine(RootFolder, "bogus.flprj"), contentPath);
            return '/' + link;
        }

        string FixNameChars(string name)
        {
            return FixNameChars(name, false);
        }

        /// <summary>
        /// Replaces every invalid file-name character, plus a few URL- and path-sensitive ones,
        /// with '_'. For example, "A/B: C?" becomes "A_B_ C_". dropVar keeps '&lt;' and '&gt;' so
        /// that "&lt;name&gt;" variable placeholders survive.
        /// </summary>
        public static string FixNameChars(string name, bool dropVar)
        {
            var invalidChars = new List<char>(Path.GetInvalidFileNameChars());
            if (dropVar && invalidChars.Contains('>') && invalidChars.Contains('<'))
            {
                invalidChars.Remove('>');
                invalidChars.Remove('<');
            }
            var moreInvalidChars = new char[]{'?', '\\', '/', ':', '*', '|', '%', '#'};
            foreach (var c in moreInvalidChars)
            {
                if (!invalidChars.Contains(c))
                    invalidChars.Add(c);
            }
            var newname = name;
            foreach (var badChar in invalidChars)
                newname = newname.Replace(badChar, '_');
            return newname;
        }

        /// <summary>
        /// Unlike FixNameChars, this removes characters instead of replacing them. Backslash and
        /// the platform separator are kept so the folder structure stays intact.
        /// </summary>
        public static string FixPathChars(string path)
        {
            string fixedPath = path;
            var invalidChars = new List<char>(Path.GetInvalidFileNameChars());
            foreach (var c in invalidChars)
            {
                if (c != '\\' && c != Path.DirectorySeparatorChar)
                {
                    // A colon is kept only when it is the only colon in the path and sits at index
                    // 1, as in a drive letter "C:".
                    if ( !(c == ':' && path.IndexOf(c) == 1 && path.LastIndexOf(c) == 1))
                    {
                        var pattern = c.ToString();
                        // Wildcard and pipe characters are escaped so Regex.Replace matches them
                        // literally.
                        if (pattern.Equals("*") || pattern.Equals("?") || pattern.Equals("\\") | pattern.Equals("|"))
                            pattern = string.Format("\\{0}", pattern);
                        fixedPath = Regex.Replace(fixedPath, pattern, String.Empty);
                    }
                }
            }
            return fixedPath;
        }

        /// <summary>
        /// Builds a folder's path by recursing through ParentFolderID, reading from the
        /// mFolderPaths cache when it has an entry. Condensed style adds a segment only for folders
        /// that hold real topics. AuthorIt style always adds one. Otherwise the folder folds into
        /// its parent.
        /// </summary>
        private string GetFolder(string id)
        {
            if (mFolderPaths.ContainsKey(id))
                return mFolderPaths[id];

            // This namespace manager maps the ait prefix for these folder queries instead of using
            // Resolver.
            var namespaceManager = new XmlNamespaceManager(mAuthorItDoc.NameTable);
            namespaceManager.AddNamespace("ait", "http://www.authorit.com/xml/authorit");
            var fnodes = mAuthorItDoc.SelectNodes(string.Format("/ait:AuthorIT/ait:Folders/ait:Folder[ait:ID = '{0}']", id), namespaceManager);
            if (fnodes != null && fnodes.Count > 0)
            {
                var parentid = fnodes.Item(0).SelectNodes("ait:ParentFolderID", namespaceManager);
                var folders = fnodes.Item(0).SelectNodes("ait:Name", namespaceManager);
                // && binds tighter than ||, so AuthorIt style adds the folder name whatever
                // IsTopicBearing returns.
                if (PathOption.HasFlag(PathGenerationOptions.CondensedStyle) && IsTopicBearing(id) || PathOption.HasFlag(PathGenerationOptions.AuthorItStyle))
                    return FixPathChars(Path.Combine(GetFolder(parentid.Item(0).InnerText), folders.Item(0).InnerText));
                return FixPathChars(GetFolder(parentid.Item(0).InnerText));
            }
            // Recursion ends at an ID with no Folder entry. A numeric ID maps to
            // RootFolder\Content; anything else is returned unchanged. For example, folder 5
            // "Guide" whose parent 1 is not a folder gives RootFolder\Content\Guide in AuthorIt
            // style.
            try
            {
                int.Parse(id);
                return FixPathChars(Path.Combine(RootFolder, "Content"));
            }
            catch (Exception ex)
            {
                return id;
            }
        }

        /// <summary>
        /// mIndexRelations maps each keyword to the topic IDs it indexes. The test is a
        /// case-sensitive substring check against each keyword linked to this ID.
        /// </summary>
        public bool HasKeywords(string text, string id)
        {
            var found = false;
            foreach (var content in mIndexRelations.Where(pair => pair.Value.Contains(id)).Select(pair => pair.Key))
            {
                if (text.Contains(content))
                {
                    found = true;
                    break;
                }
            }
            return found;
        }
        public string[] GetKeywords(string id)
        {
            return mIndexRelations.Where(pair => pair.Value.Contains(id)).Select(pair => pair.Key).ToArray();
        }

        /// <summary>
        /// An assignment yields the assigned value, so this clears the flag and always returns
        /// false.
        /// </summary>
        public bool ResetKeywordState()
        {
            return mHasEmittedKeywords = false;
        }

        public bool HasEmittedKeywords()
        {
            return mHasEmittedKeywords;
        }

        /// <summary>
        /// Builds one empty MadCap keyword element for each keyword of the current topic, with the
        /// term XML-escaped. It then marks the keywords as emitted, so HasEmittedKeywords reports
        /// true until ResetKeywordState is called.
        /// </summary>
        public XPathNodeIterator GetKeywordNodes()
        {
            var wrapper = new XElement("p");
            foreach (var keyword in GetKeywords(GetCurrentTopicID()))
                wrapper.Add(XElement.Parse(string.Format("<MadCap:keyword  xmlns:MadCap=\"{0}\" term=\"{1}\"/>", MadCapURI, SecurityElement.Escape(keyword))));
            var navigator = CreateIterator(wrapper, "child::node()", new string[][] { new string[] { "MadCap", MadCapURI } });
            mHasEmittedKeywords = true;
            return navigator;
        }

        public bool HasKeywords(string id)
        {
            return GetKeywords(id).Length > 0;
        }

        /// <summary>
        /// Turns an XPath iterator back into LINQ to XML nodes. Only text and element nodes are
        /// kept. Elements are parsed again from their OuterXml, so they are new nodes detached from
        /// the source.
        /// </summary>
        public XNode[] Unveil(XPathNodeIterator xpni)
        {
            var list = new List<XNode>();
            while (xpni.MoveNext())
            {
                if (xpni.Current.NodeType == XPathNodeType.Text)
                    list.Add(new XText(xpni.Current.Value));
                else if (xpni.Current.NodeType == XPathNodeType.Element)
                    list.Add(XElement.Parse(xpni.Current.OuterXml));
            }
            return list.ToArray();
        }

        /// <summary>
        /// keywords must not be null despite its default, because Count is read at once. Each
        /// recursion pops one keyword, so the stack is shared and consumed across all phrases. A
        /// keyword popped while handling an earlier phrase is not available for later phrases.
        /// </summary>
        private XPathNodeIterator WrapKeywords(string text, string id, Stack<string> keywords = null)
        {
            // Splits the text on the popped keyword. Each gap between pieces gets an empty keyword
            // marker followed by the keyword text, and pieces that contain other keywords of this
            // topic are wrapped again with the rest of the stack. For example, "a key b" with
            // keyword "key" gives "a ", marker, "key", " b ".
            var p = new XElement("p");
            if (keywords.Count > 0)
            {
                var keyword = keywords.Pop();
                var splat = text.Split(new[] { keyword }, StringSplitOptions.None);
                if (splat.Length != 0)
                {
                    // Pieces are told apart by their position, since two of them can be equal, for
                    // example two empty strings.
                    var index = 0;
                    foreach (var phrase in splat)
                    {
                        // The last piece gets no marker after it, because the split created no
                        // keyword boundary there.
                        if (index++ == (splat.Length - 1))
                        {
                            if (HasKeywords(phrase, id))
                                p.Add(Unveil(WrapKeywords(phrase, id, keywords)));
                            else
                                p.Add(new XText(phrase));
                        }
                        else
                        {
                            if (HasKeywords(phrase, id))
                                p.Add(Unveil(WrapKeywords(phrase, id, keywords)));
                            else
                                p.Add(new XText(phrase));
                            var e = XElement.Parse(string.Format("<MadCap:keyword  xmlns:MadCap=\"{0}\" term=\"{1}\"/>", MadCapURI, SecurityElement.Escape(keyword)));
                            p.Add(e);
                            p.Add(new XText(keyword));
                        }       
                    }
                }
                else
                {
                    var node = XElement.Parse(string.Format("<MadCap:keyword  xmlns:MadCap=\"{0}\" term=\"{1}\">{1}</MadCap:keyword>", MadCapURI, SecurityElement.Escape(keyword)));
                    p.Add(node);
                    p.Add(new XText(text));
                }
            }
            else
                p.Add(new XText(text));
            // Returns the wrapper's children. Callers unpack them with Unveil.
            return CreateIterator(p, "child::text() | child::node()", new string[][]{new string[]{"MadCap",MadCapURI}});
        }

        /// <summary>
        /// Finds the variables named in the string and looks up every value each can take,
        /// including nested expansions. Recombine then forms every combination. variables.Current
        /// must sit on the Variables element.
        /// </summary>
        private string[] PermuteVariableString(string variableString, XPathNodeIterator variables, List<string>enveloping=null)
        {
            var readableVariables = new XmlDocument();
            readableVariables.LoadXml(variables.Current.OuterXml);
            var variableNames = ScrapeVariables(variableString);
            var wrappedPermutations = new Dictionary<string, string[]>();
            foreach (var variableName in variableNames)
            {
                wrappedPermutations[variableName] = LookupVariablePermutations(variableName, variables, enveloping);
            }
            return Recombine(variableString, wrappedPermutations);
        }

        /// <summary>
        /// Forms the cartesian product one variable at a time. For example, "&lt;A&gt;-&lt;B&gt;"
        /// with A = [x, y] and B = [1] gives "x-1" and "y-1". A variable with no values yields no
        /// strings at all. With no variables, the input comes back alone.
        /// </summary>
        private string[] Recombine(string variableString, Dictionary<string, string[]> wrappedPermutations)
        {
            if (wrappedPermutations.Count>0 )
            {
                var variable = wrappedPermutations.Keys.First();
                var permutations = wrappedPermutations[variable];
                var recombos = new List<string>();
                // A copy is trimmed so that sibling iterations still see the full map.
                var trimmedPermutations = new Dictionary<string, string[]>(wrappedPermutations);
                trimmedPermutations.Remove(variable);
                foreach (var permutation in permutations)
                {
                    // Replaces every "<name>" occurrence, matching the stored spelling exactly.
                    var trimmedString = variableString.Replace(string.Format("<{0}>", variable), permutation);
                    foreach (var trimmedRecombo in Recombine(trimmedString, trimmedPermutations))
                        recombos.Add(trimmedRecombo);
                }
                return recombos.ToArray();
            }
            else
                    return new string[]{variableString};

        }

        private string[] LookupVariablePermutations(string variableName, XPathNodeIterator variables, List<string> enveloping = null)
        {
            var readableVariables = new XmlDocument();
            readableVariables.LoadXml(variables.Current.OuterXml);
            var values = new List<string>();
            // Both a plain Value and each item of a ListOfValues count as possible values. The
            // query is relative to a document built from the current Variables node.
            var varValues = Values(readableVariables, string.Format("ait:Variables/ait:Variable[ait:Name = '{0}']/ait:Value|ait:Variables/ait:Variable[ait:Name = '{0}']/ait:ListOfValues/ait:Item", variableName));
            if (enveloping == null)
                enveloping = new List<string>();
            // This is the cycle guard. A variable already being expanded higher in the chain
            // yields no values, which stops infinite recursion when variables reference each
            // other. The name leaves the list once it is expanded, so a variable used in sibling
            // positions expands in each.
            if (enveloping.Contains(variableName))
                return new string[] { };
            else
                enveloping.Add(variableName);
            // Each value is itself expanded, so nested placeholders resolve. Duplicates are
            // dropped, keeping the first occurrence.
            foreach (var varValue in varValues)
            {
                foreach(var alteredValue in PermuteVariableString(varValue,variables,enveloping))
                if (!values.Contains(alteredValue))
                    values.Add(alteredValue);

            }
            enveloping.Remove(variableName);
            return values.ToArray();
        }

        private string[] ScrapeVariables(string text) {
            HashSet<string> variables = new HashSet<string>();
            // The lookarounds capture the text between each '<' and the nearest following '>'. The
            // name is matched case-insensitively for ASCII letters via translate, and the stored
            // spelling is returned. Only names whose variable has a Value element are kept, and
            // the HashSet drops repeats. For example, "<Product> and <product>" yields just
            // "Product".
            foreach (Match v in Regex.Matches(text, @"(?<=<).*?(?=>)")) {
                var variable = v.Value.Trim(new char[]{'<', '>'});
                var variableValue = Values(mAuthorItDoc, string.Format("/ait:AuthorIT/ait:Variables/ait:Variable[translate(ait:Name,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz') = '{0}']/ait:Value", variable.ToLower()), "ait", false);
                var variableName = Values(mAuthorItDoc, string.Format("/ait:AuthorIT/ait:Variables/ait:Variable[translate(ait:Name,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz') = '{0}']/ait:Name", variable.ToLower()), "ait", false);
                if (variableValue.Length > 0)
                    variables.Add(variableName.First());
            }
            return variables.ToArray();
        }

        /// <summary>
        /// Returns the stored spelling of a variable matched case-insensitively, or the input
        /// unchanged when none matches.
        /// </summary>
        public string NormalizeVariableName(string text) {
            var normalizedVariable = (from item in Values(mAuthorItDoc, "/ait:AuthorIT/ait:Variables/ait:Variable/ait:Name/text()")
            	where text.ToLower().Equals(item.ToLower())
                select item);
            if (normalizedVariable.Count() <= 0)
                return text;
            return normalizedVariable.First();
        }

        /// <summary>
        /// Collects every variable reachable through the values of the given variable. The shared
        /// list and its Contains check stop revisits, so cyclic references end.
        /// </summary>
        private string[] AllApplicableVariables(string variable, List<string> applicable = null)
        {
            if (applicable == null)
                applicable = new List<string>();
            var varValues = Values(mAuthorItDoc, string.Format("/ait:AuthorIT/ait:Variables/ait:Variable[ait:Name = '{0}']/ait:Value|/ait:AuthorIT/ait:Variables/ait:Variable[ait:Name = '{0}']/ait:ListOfValues/ait:Item", variable));
            foreach (string varValue in varValues)
                foreach (var newVariable in ScrapeVariables(varValue))
                {
                    if (!applicable.Contains(newVariable))
                    {
                        applicable.Add(newVariable);
                        applicable.AddRange(AllApplicableVariables(newVariable, applicable));
                    }
                }
            return applicable.ToArray<string>();
        }

        private XPathNodeIterator CreateIterator(string sel)
        {
            // Evaluates the query against the whole loaded document with the ait prefix bound.
            return mAuthorItDoc.CreateNavigator().Select(sel, Resolver);
        }

        private XPathNodeIterator CreateIterator(XNode node, string sel, string[][] ns = null)
        {
            var xmlString = node.ToString();
            // The reader is used only for its name table. The navigator and the namespace manager
            // share that table so that prefixes such as MadCap resolve in the selection.
            var reader = XmlReader.Create(new StringReader(xmlString));
            var namespaceManager = new XmlNamespaceManager(reader.NameTable);
            if (ns != null)
                foreach (var nss in ns)
                    namespaceManager.AddNamespace(nss[0], nss[1]);
            return node.CreateNavigator(reader.NameTable).Select(sel, namespaceManager);
        }

        public string RelativePath(string idfrom, string idto, bool snippet)
        {
            // The source is the current thread's topic path if one is set. Otherwise it is the
            // output path of idfrom, and failing that idfrom as given.
            var from = mCurrentTopicPaths.ContainsKey(Thread.CurrentThread.ManagedThreadId)
                     ? mCurrentTopicPaths[Thread.CurrentThread.ManagedThreadId]
                     : mOutputPaths.ContainsKey(idfrom) ? mOutputPaths[idfrom] : idfrom;
            var to = mOutputPaths.ContainsKey(idto) ? FixPathChars(mOutputPaths[idto]) : idto;
            var basedOn = Values(mAuthorItDoc, string.Format("/ait:AuthorIT/ait:Objects/ait:Topic[ait:Object/ait:ID/text() = '{0}']/ait:Object/ait:BasedOn", idto), log:true);
            // A topic with no BasedOn value passes null. Only snippets that are also in a table of
            // contents, have a help context string, or derive from a glossary template are
            // redirected here.
            if ( IsId(idto) && IsSnippet(idto) && IsSnippetAlsoATopic(idto, basedOn.FirstOrDefault()) )
            {
                var fids = Values(mAuthorItDoc, string.Format("/ait:AuthorIT/ait:Objects/ait:Topic[ait:Object/ait:ID/text() = '{0}']/ait:Object/ait:FolderID", idto), log:true);
                // Snippet links in flat or condensed style go to
                // Content\Resources\Snippets\Title.flsnp. Other links use Content\Title, or the
                // topic's GetFolder path outside those styles, with .flsnp or .htm.
                if (snippet && (PathOption.HasFlag(PathGenerationOptions.FlatStyle) || PathOption.HasFlag(PathGenerationOptions.CondensedStyle)))
                    to = Path.Combine(RootFolder, "Content", "Resources", "Snippets", FixNameChars(GetTopicTitle(idto)))+".flsnp";
                else
                    to = PathOption.HasFlag(PathGenerationOptions.FlatStyle) || PathOption.HasFlag(PathGenerationOptions.CondensedStyle) 
                      ?  string.Format("{0}.{1}", Path.Combine(RootFolder, "Content", FixNameChars(GetTopicTitle(idto))), snippet?"flsnp":"htm")
                      :  string.Format("{0}.{1}", Path.Combine(GetFolder(fids.First()), FixNameChars(GetTopicTitle(idto))), snippet?"flsnp":"htm");
            }
            // When the target is still a bare numeric ID, with no output path and no redirect,
            // there is no link and the result is empty.
            if (!IsId(to))
                return RelativePathFromPath(from, to);
            return string.Empty;
        }

        public string RelativePathFromPath(string from, string to) {
            // Uri needs absolute paths; relative strings throw UriFormatException.
            // UnescapeDataString turns escapes such as %20 back into spaces.
            var fromUri = new Uri(from);
            var toUri = new Uri(to);
            return Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString());
        }

        public string RelativePath(string idfrom, string idto)
        {
            // The default call treats the target as a normal topic rather than a snippet.
            return RelativePath(idfrom, idto, false);
        }

        private string[] Values(XmlNode node, string xpath, string ns = "ait", bool log = true)
        {
            // Lookup errors are logged only when log is true and never propagate, so callers that
            // call First() on the result will throw if nothing matched.
            try
            {
                return Values(node, xpath, Resolver);
            } catch (Exception ex)
            {
                if (log)
                    Log(ex);
            }
            return new string[]{};
        }

    }
}
