/*
 * Builds, from one loaded Author-IT XML export, the maps from object ID to path that the
 * conversion uses: folder paths go into mFolderPaths, the input file locations found on disk go
 * into mInputPaths, and output paths for books, files, topics, tables of contents, indexes, tables
 * of figures and glossaries go into mOutputPaths. The steps run in a fixed order because later
 * ones read what earlier ones set. The target localization ID is chosen before any object is
 * filtered by it, and mRelevantBooks and mTargetBook are filled before topics are tested against
 * them. Each step selects one object type by XPath and calls SetRange with its count, then ticks,
 * checks for cancellation and increments progress as it goes. Topics are mapped on separate
 * threads throttled by mAffinity, so the book, file and topic steps take a lock on mOutputPaths
 * around their check-then-write.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Threading;

namespace AuthorItConverter
{
    public partial class AuthorItConverterForm : Form
    {
        private void GeneratePaths()
        {
            // Clearing the resolver before Load means the XML reader does not fetch external DTDs
            // or entities that the export may reference.
            mAuthorItDoc.XmlResolver = null;
            mAuthorItDoc.Load(mAuthorItFileText.Text);

            // 0. Before loading any data identify target loc dependent on the user selected localization ID.
            SelectTargetLocID();

            // 1. Generate folder paths:
            Log(LogLevel.Info, "Identifying folders...");
            // Each folder ID is resolved once here and kept in mFolderPaths, while the later steps
            // call GetFolder again directly for the folder IDs of files, topics and the other
            // objects.
            string[] folderIDs = Values(mAuthorItDoc, "/ait:AuthorIT/ait:Folders/ait:Folder/ait:ID", "ait");
            SetRange(folderIDs.Length);
            foreach (string fid in folderIDs)
            {
                Tick("Identifying folders");
                CheckCancellation();
                mFolderPaths[fid] = GetFolder(fid);
                Log(LogLevel.Info, "Folder '{0}' resolves to '{1}.'", fid, mFolderPaths[fid]);
                Increment();
            }

            // 2. Identify all books and generate their target paths.
            Log(LogLevel.Info, "Identifying Books...");
            // This list holds every book in the export, including templates and books that are not
            // relevant; both 2.2 and 2.3 walk the whole list and filter inside the loop.
            XmlNodeList books = mAuthorItDoc.SelectNodes("/ait:AuthorIT/ait:Objects/ait:Book", Resolver);

            // 2.1. Add user selected book, if exists.
            Invoke(new Action(() =>
                {
                    // Invoke runs this lambda on the form's UI thread and blocks until it returns,
                    // so the combo box is read on the thread that owns it and mTargetBook is set
                    // before the search for child books starts. With nothing selected, mTargetBook
                    // keeps its prior value and no seed book is added here.
                    if (mTargetOverrideCombo.SelectedItem != null)
                    {
                        mTargetBook = (mTargetOverrideCombo.SelectedItem as BookItem).Id;
                        // The XPath matches the book whose Object/ID equals the selected ID, and
                        // only its first match is stored as the seed of mRelevantBooks.
                        XmlNodeList book = mAuthorItDoc.SelectNodes(string.Format("/ait:AuthorIT/ait:Objects/ait:Book[ait:Object/ait:ID = '{0}']", mTargetBook), Resolver);
                        mRelevantBooks[mTargetBook] = book[0];
                        Log(LogLevel.Info, "Adding book '{0}' to relevant list.", mTargetBook);
                    }
                }));

            // 2.2. Identify child books too.
            int count = -1;
                // Full passes over all books repeat until a pass adds nothing, so books nested at
                // any depth are found. Example: the selected book A has IsInBook true for B in A
                // and for C in B, and C is listed before B. Pass one adds B but not C, since C was
                // tested before B was in the list; pass two adds C; pass three adds nothing and
                // the loop ends. If the list is empty, the first pass has nothing to test against
                // and ends the loop.
                while (count != mRelevantBooks.Count)
                {
                    count = mRelevantBooks.Count;
                    // Tick runs for every book on every pass, so this phase can tick several times
                    // per book.
                    foreach (XmlNode book in books)
                    {
                        Tick("Identifying books");
                        // The ID is parsed because mRelevantBooks is keyed by int; int.Parse
                        // throws on a book whose first ID is not a number.
                        int id = int.Parse(this.Values(book, "ait:Object/ait:ID").First());
                        if (!mRelevantBooks.ContainsKey(id))
                        {
                            // The break right after the insert leaves the enumeration over Keys as
                            // soon as the collection has changed. One containing relevant book is
                            // enough to make this book relevant.
                            foreach (int bid in mRelevantBooks.Keys)
                            {
                                if (IsInBook(mRelevantBooks[bid], book))
                                {
                                    mRelevantBooks[id] = book;
                                    Log(LogLevel.Info, "Adding book '{0}' to relevant list.", id);
                                    break;
                                }
                            }
                        }
                    }
                }

                // 2.3 Determine book locations and book file names.
                SetRange(books.Count);
                foreach (XmlNode book in books)
                {
                    Tick("Identifying books");
                    CheckCancellation();
                    string bookTitle = string.Empty;
                    string path = string.Empty;
                    // The first element of id is the key used in mOutputPaths, while
                    // mRelevantBooks uses its parsed int value.
                    string[] id = Values(book, "ait:Object/ait:ID");

                    // Target selection runs before the relevance and template-skip checks below,
                    // so any non-template book can become the target, whether it is relevant or
                    // not.
                    if(!IsTemplate(book)) {
                        // Only while no target is set yet: the first book of the target locale, or
                        // one with no localization ID and with content nodes, takes the target.
                        if (mTargetBook == -1 && (IsTargetLocID(book) || (!HasLocID(book) && HasContentNodes(book))))
                        {
                            mTargetBook = int.Parse(id.First());
                        }
                    }

                    // A book outside the relevant set still counts toward progress but gets no
                    // output path.
                    if (!IsRelevantBook(id.First()))
                    {
                        Increment();
                        continue;
                    }

                // If the book is a template discard info now
                // rather than later.
                if (IsTemplate(book))
                {
                    Increment();
                    continue;
                }

                // 2.3.1 Determine book target paths.

                // 2.3.1.1. Get proper book title.
                bookTitle = GetBookTitle(book) + ".fltar";

                // 2.3.1.2 Generate possible paths.
                string alternateBookTitle = AlternateFileName(bookTitle, id.First());

                // 2.3.1.3 Add path choice to mapping table.
                string localPathTemp = Path.Combine(RootFolder, "Content", "Targets");
                // Every book lands in Content/Targets under RootFolder as its title plus .fltar.
                // Example: a book titled Guide gives Content/Targets/Guide.fltar.
                path = Path.Combine(localPathTemp, bookTitle);
                string alternateLocalPath = Path.Combine(localPathTemp, alternateBookTitle);
                lock (mOutputPaths)
                {
                    // This collision rule is used again for files and topics. If any path already
                    // in mOutputPaths equals this one, ignoring case, the alternate path is stored
                    // instead. Example: with two books titled Guide and GUIDE, the first gets
                    // Guide.fltar and the second gets the name AlternateFileName forms from its
                    // title and ID. The alternate is not checked again, and the lock keeps the
                    // check and the write as one step for other writers that lock.
                    mOutputPaths[id.First()] = mOutputPaths.Values.Where(s =>
                                           path.Equals(s, StringComparison.InvariantCultureIgnoreCase)).Count() > 0 ? alternateLocalPath : path;
                }
                Log(LogLevel.Info, "Target paths for book '{0}' resolve to template path '{1}.'", id.First(), mOutputPaths[id.First()]);
                Increment();
            }

            // 3. Identify files and generate local content and file destination mappings.
            Log(LogLevel.Info, "Identifying files...");
            // Files of every locale are selected here, and templates and files outside the target
            // localization ID are skipped below.
            XmlNodeList files = mAuthorItDoc.SelectNodes("/ait:AuthorIT/ait:Objects/ait:File", Resolver);
            SetRange(files.Count);
            foreach (XmlNode file in files)
            {
                Tick("Identifying files");
                string[] fileIDs = Values(file, "ait:Object/ait:ID");
                string[] webFolders = Values(file, "ait:WebFolder|ait:HelpFolder|ait:PrintFolder");
                string[] fileFolderIDs = Values(file, "ait:Object/ait:FolderID");
                string[] ePictures = Values(file, "ait:EmbeddedPicture");
                string[] fNames = Values(file, "ait:WebFileName|ait:HelpFileName|ait:PrintFilename");
                string[] ePicExts = Values(file, "ait:EmbeddedPictureExt");

                CheckCancellation();
                if (IsTemplate(file) || !IsTargetLocID(file))
                {
                    Increment();
                    continue;
                }

                // A file with no ID has nothing to key the maps by, so it is skipped here.
                if (fileIDs == null || fileIDs.Length == 0)
                {
                    continue;
                }

                // The actual file idenfitifer may not be reliably aquired in all contexts,
                // it appears the author specified name may be the best option for the guranteed
                // file name. The authors name is the FileName property if it differs from the ID property.

                // Generate set of local possible paths: From file name and file extension:

                // - File name:

                Tick("Identifying files");
                string authorFileName = GetSafeFileName(fNames.FirstOrDefault(s => !string.IsNullOrEmpty(s) && !s.Any(c => Path.GetInvalidFileNameChars().Contains(c))));
                string authorFolderName = GetSafePathName(webFolders.FirstOrDefault(s => !string.IsNullOrEmpty(s)));
                // Both sequences drop empty values and any value with an invalid file name
                // character before GetSafeFileName is applied. Folder values are filtered with the
                // file name character set, so on Windows a folder value that contains a slash or
                // backslash is dropped.
                IEnumerable<string> fNamesClean = fNames.Where(item => !string.IsNullOrEmpty(item) && !item.Any(c => Path.GetInvalidFileNameChars().Contains(c))).Select(item => GetSafeFileName(item));
                IEnumerable<string> wFoldersClean = webFolders.Where(item => !string.IsNullOrEmpty(item) && !item.Any(c => Path.GetInvalidFileNameChars().Contains(c))).Select(item => GetSafeFileName(item));
                string fileName = string.Empty;
                string alternateFileName = string.Empty;
                // ext is the first embedded picture extension, or null when there is none; the
                // branches below test ePicExts before they use it.
                string ext = ePicExts.FirstOrDefault();
                // The local file name is chosen in one of three ways. With clean author file
                // names, a name is taken only when an extension exists and the name ends with it,
                // compared case-sensitively: logo.png with ext png gives logo.png, and with no
                // extension the name stays empty. Without clean names, the first clean folder
                // value gets ext appended as is, so Pics with .png gives Pics.png. With neither,
                // the name is built from the ID.
                if (fNamesClean.Count() > 0)
                {
                    if (ePicExts.Count() > 0)
                    {
                        var namesClean = fNamesClean.Where(item => item.EndsWith(ext));
                        if (namesClean.Count() > 0)
                        {
                            fileName = namesClean.First();
                        }
                    }
                }
                else if (wFoldersClean.Count() > 0 && ePicExts.Count() > 0)
                {
                    // Only this branch sets alternateFileName early; in the others it is built
                    // after FixPathChars.
                    fileName = wFoldersClean.First() + ext;
                    alternateFileName = AlternateFileName(fileName, fileIDs.First());
                }
                else if (ePicExts.Count() > 0)
                {
                    string token = String.Empty;
                    // A dot is inserted only when the extension lacks one, so ID 42 with png or
                    // with .png gives Image42.png.
                    if (!ext.StartsWith("."))
                    {
                        token = ".";
                    }
                    fileName = "Image" + fileIDs.First() + token + ext;
                }

                // The file extension may also be difficult to determine, special "Image" and 
                // "Unknown" extension assumptions are made when extensions are not specified.
                string localFilename = fileName;

                // - Relative file paths:

                var relFolders = new List<string>(Values(file, "ait:WebFolder|ait:HelpFolder|ait:PrintFolder").Where(item => !string.IsNullOrEmpty(item.Trim())).Select(item => item.Trim()));
                // Uri.LocalPath turns an absolute path or file URI into a local path. Its
                // directory and then the current directory are added as search folders after the
                // folders named in the export, each only if it is not already in the list.
                var uri = new Uri(AuthorItFile);
                string authorItDocPath = Path.GetDirectoryName(uri.LocalPath);
                if (!relFolders.Contains(authorItDocPath))
                {
                    relFolders.Add(authorItDocPath);
                }
                if (!relFolders.Contains(Environment.CurrentDirectory))
                {
                    relFolders.Add(Environment.CurrentDirectory);
                }
                // The candidate names are the export's own file names with no invalid characters,
                // kept untrimmed, followed by the ID-based name.
                var relPaths = new List<string>(Values(file, "ait:WebFileName|ait:HelpFileName|ait:PrintFilename")
                                         .Where(item => item.Trim().Count() > 0
                                                      && !item.Any(c => Path.GetInvalidFileNameChars().Contains(c))));
                // The ID-based name is always tried as a last candidate. For example, ID 42 with
                // "png" or ".png" gives "42.png".
                string relFilename = fileIDs.First() + (string.IsNullOrEmpty(ext) || ext.StartsWith(".") ? string.Empty : ".") + ext;
                relPaths.Add(relFilename);
                var dirs = relFolders.ToArray();
                var resources = relPaths.ToArray();
                // Only candidates that exist on disk are kept. verifiedPaths is deferred, so each
                // Count() or First() below runs GenerateSearchPaths and the File.Exists checks
                // again.
                IEnumerable<string> verifiedPaths = GenerateSearchPaths(dirs, resources).Where(item => File.Exists(item));
                if (verifiedPaths.Count() > 0)
                {
                    mInputPaths[fileIDs.First()] = verifiedPaths.First();
                }

                if (verifiedPaths.Count() == 0)
                {
                    // A missing file is reported only when it has no embedded picture to fall back
                    // on.
                    if (ePictures == null || ePictures.Length == 0 || string.IsNullOrEmpty(ePictures.First()))
                    {
                        Log(LogLevel.Error, "Failed to resolve file '" + fileIDs.First() + ".'");
                    }
                }

                // An output path is made when the file was found on disk or the export holds
                // embedded picture data for it.
                if ((verifiedPaths.Count() > 0) || ePictures.Length != 0)
                {

                    if (fileFolderIDs != null)
                    {
                        // Image paths might be under the context of a specific heading level, but a flat structure seems most appropriate.
                        string gatheredImages = Path.Combine(RootFolder, "Content", "Resources", "Images");
                        // The flat and condensed styles gather images into
                        // Content/Resources/Images under RootFolder; other styles use the folder
                        // resolved for the file's first folder ID.
                        string folder = PathOption.HasFlag(PathGenerationOptions.FlatStyle) || PathOption.HasFlag(PathGenerationOptions.CondensedStyle) ? gatheredImages : GetFolder(fileFolderIDs.First());

                        // The shared image folder is created only for the styles that use it.
                        if (!Directory.Exists(gatheredImages))
                        {
                            if (PathOption.HasFlag(PathGenerationOptions.FlatStyle) || PathOption.HasFlag(PathGenerationOptions.CondensedStyle))
                            {
                                Directory.CreateDirectory(gatheredImages);
                            }
                        }

                        // When no name was chosen above, the embedded picture is decoded and its
                        // RawFormat is mapped by GetImageExtension, giving Image. followed by that
                        // extension. A decoding failure, or no picture data, gives Unknown.data.
                        if (string.IsNullOrEmpty(localFilename))
                        {
                            if (ePictures.Length != 0 && !string.IsNullOrEmpty(ePictures.First()))
                            {
                                try
                                {
                                    using (Image i = Image.FromStream(GetEmbeddedPictureStream(ePictures.First())))
                                    {
                                        localFilename = "Image." + GetImageExtension(i.RawFormat);
                                    }
                                }
                                catch (Exception)
                                {
                                    localFilename = "Unknown.data";

                                }
                            }
                            else
                            {
                                localFilename = "Unknown.data";

                            }
                        }
                        localFilename = FixPathChars(localFilename);
                        // An alternate already set by the folder branch is kept; otherwise the
                        // alternate is built from the fixed local name and the ID.
                        if (string.IsNullOrEmpty(alternateFileName))
                        {
                            alternateFileName = AlternateFileName(localFilename, fileIDs.First());
                        }

                        // This uses the same case-insensitive collision rule as books. Example:
                        // two files in the same folder that both fall back to Unknown.data; the
                        // second gets its alternate path.
                        string path = Path.Combine(folder, localFilename);
                        string alternatePath = Path.Combine(folder, alternateFileName);
                        lock (mOutputPaths)
                        {
                            mOutputPaths[fileIDs.First()] = mOutputPaths.Values.Where(s =>
                                path.Equals(s, StringComparison.InvariantCultureIgnoreCase)).Count() > 0 ? alternatePath : path;
                        }
                    }
                }

                Increment();
            }
            // 4. Identify topics and generate corresponding source paths and content destination mappings.
            Log(LogLevel.Info, "Identifying topics...");
            // Topics and title pages share this step and its naming rules.
            XmlNodeList topics = mAuthorItDoc.SelectNodes("/ait:AuthorIT/ait:Objects/ait:Topic | /ait:AuthorIT/ait:Objects/ait:TitlePage", Resolver);
            SetRange(topics.Count);
            foreach (XmlNode topic in topics)
            {
                Tick("Identifying topics");
                CheckCancellation();

                // Open thread when not too busy.
                mAffinity.Wait();
                new Thread(new ThreadStart(() =>
                {
                    // Register as an active thread.
                    Thread thread = Thread.CurrentThread;
                    // ActiveThreads is keyed by managed thread ID; the entry is added at the start
                    // of the body and removed at its end.
                    ActiveThreads[thread.ManagedThreadId] = thread;

                    // 4.1. Generate possible paths:

                    string regularPath = string.Empty;
                    string strippedPath = string.Empty;
                    // The lambda captures the loop variable topic; each foreach iteration has its
                    // own, so each thread reads the topic it was started for.
                    string[] ids = Values(topic, "ait:Object/ait:ID");

                    // Snippets are mapped even when they are in no relevant book, and they get the
                    // flsnp extension instead of htm.
                    bool snippet = IsSnippet(ids.First());

                    if (!IsTemplate(topic) && (IsInRelevantBooks(topic) || snippet))
                    {
                        // Disregard names composed of invalid file characters and verify that the file name
                        // objects as well as the folder ids are not empty, use whichever name is non-empty.
                        //    The order these are retrivable in:
                        // 1) All=()
                        // 2) PrintHeading=()
                        // 3) HelpHeading=()
                        // 4) WebHeading=()
                        String[] names = Values(topic, "ait:Headings/*[string-length(self::ait:All/text()) > 0 or string-length(self::ait:PrintHeading/text()) > 0 or string-length(self::ait:HelpHeading/text()) > 0 or string-length(self::ait:WebHeading/text()) > 0]");
                        // The first non-empty heading value becomes the file name stem.
                        if (names != null && names.Length > 0)
                        {
                            foreach (string name in names)
                            {
                                if (!string.IsNullOrEmpty(name))
                                {
                                    regularPath = name;
                                    break;
                                }
                            }
                        }
                        string extension = snippet ? "flsnp" : "htm";
                        string regularFileName = string.IsNullOrEmpty(regularPath) ? string.Empty : string.Join(".", regularPath, extension);
                        // Example: a topic with ID 42 and no heading gives Topic42.htm, or
                        // Topic42.flsnp for a snippet; a heading gives the heading plus the
                        // extension, passed through FixNameChars.
                        if (string.IsNullOrEmpty(regularFileName))
                        {
                            regularFileName = string.Format("Topic{0}.{1}", ids.First(), extension);
                        }
                        else
                        {
                            regularFileName = FixNameChars(regularFileName, false);
                        }

                        string strippedFileName = AlternateFileName(regularFileName, ids.First());
                        names = Values(topic, "ait:Object/ait:FolderID");
                        if (names.Length > 0)
                        {

                            string root = Path.Combine(RootFolder, "Content");
                            string snippets = Path.Combine(root, "Resources", "Snippets");
                            // The snippets folder is created only under the flat and condensed
                            // styles, which are the styles that place snippets there.
                            if (!Directory.Exists(snippets))
                            {
                                if (PathOption.HasFlag(PathGenerationOptions.FlatStyle) || PathOption.HasFlag(PathGenerationOptions.CondensedStyle))
                                {
                                    Directory.CreateDirectory(snippets);
                                }
                            }

                            // Under the flat style, snippets go to Content/Resources/Snippets and
                            // other topics go to Content. Under the condensed style, snippets also
                            // go to the snippets folder but other topics use their resolved
                            // folder. Any other style uses the resolved folder for every topic.
                            // Because && binds tighter than ?:, the second test reads as condensed
                            // and snippet.
                            string folderPath = PathOption.HasFlag(PathGenerationOptions.FlatStyle) ? (snippet? snippets : root) : PathOption.HasFlag(PathGenerationOptions.CondensedStyle) && snippet? snippets : GetFolder(names.First());
                            // Parts are joined with the separator rather than Path.Combine, so a
                            // rooted folderPath does not discard anything.
                            string path = string.Join(Path.DirectorySeparatorChar.ToString(), folderPath, regularFileName);
                            string alternatePath = string.Join(Path.DirectorySeparatorChar.ToString(), folderPath, strippedFileName);

                            // The lock matters most here, because several topic threads can check
                            // and write at the same time.
                            lock (mOutputPaths)
                            {
                                mOutputPaths[ids.First()] = mOutputPaths.Values.Where(s =>
                                                         path.Equals(s, StringComparison.InvariantCultureIgnoreCase)).Count() > 0 ? alternatePath : path;
                            }
                            // A topic with no folder ID gets no map entry, so only a mapped topic
                            // is logged with its path.
                            Log(LogLevel.Info, "Topic '{0}' resolves to '{1}.'", ids.First(), mOutputPaths[ids.First()]);
                        }
                    // Increment runs on the topic's thread in both branches, whether or not a path
                    // was mapped.
                    Increment();
                    }
                    else
                    {
                        Increment();
                    }

                    // Close Thread.
                    mAffinity.Release();
                    Thread dissociate;
                    ActiveThreads.TryRemove(thread.ManagedThreadId, out dissociate);
                }))
                { Name = "Topic Identifying Thread" }.Start();
            }

            // 5. Identify table of contents and generate corresponding source paths and content destination mappings.
            Log(LogLevel.Info, "Identifying TableOfContents...");
            // Tables of contents have no relevance or localization filter; each non-template one
            // is mapped, and no alternate path is tried on a clash.
            XmlNodeList tocs = mAuthorItDoc.SelectNodes("/ait:AuthorIT/ait:Objects/ait:TableOfContents", Resolver);
            SetRange(tocs.Count);
            foreach (XmlNode toc in tocs)
            {
                Tick("Identifying TableOfContents");
                string path = string.Empty;
                string[] ids = Values(toc, "ait:Object/ait:ID");
                CheckCancellation();
                if (IsTemplate(toc))
                {
                    Increment();
                    continue;
                }

                // Disregard names composed of invalid file characters.
                string[] names = Values(toc, "ait:PrintTitle|ait:WebTitle|ait:HelpTitle");
                // Only the first title value is tried; if it is empty, the ID fallback is used
                // even when a later title is not. Example: an untitled table of contents with ID 7
                // gives TableOfContents7.htm.
                if (names.Length > 0 && !string.IsNullOrEmpty(names[0]))
                {
                    path = names.First();
                }
                string htm = string.IsNullOrEmpty(path) ? string.Empty : string.Join(".", path, "htm");
                if (string.IsNullOrEmpty(htm))
                {
                    htm = string.Format("TableOfContents{0}.htm", ids.First());
                }
                else
                {
                    htm = FixNameChars(htm);
                }
                names = Values(toc, "ait:Object/ait:FolderID");
                // Only the flat style places these in Content; the condensed and other styles use
                // the folder resolved for the first folder ID.
                string folderPath = PathOption.HasFlag(PathGenerationOptions.FlatStyle) ? Path.Combine(RootFolder, "Content") : GetFolder(names.First());
                mOutputPaths[ids.First()] = Path.Combine(folderPath, htm);
                Log(LogLevel.Info, "TableOfContents '{0}' resolves to '{1}.'", ids.First(), mOutputPaths[ids.First()]);

                Increment();
            }
            // 6. Identify indexes and generate source paths and content destination mappings.
            Log(LogLevel.Info, "Identifying Indices...");
            XmlNodeList indexes = mAuthorItDoc.SelectNodes("/ait:AuthorIT/ait:Objects/ait:Index", Resolver);
            SetRange(indexes.Count);
            foreach (XmlNode index in indexes)
            {
                Tick("Identifying Indices");
                CheckCancellation();
                string path = string.Empty;
                string[] ids = Values(index, "ait:Object/ait:ID");
                if (IsTemplate(index))
                {
                    Increment();
                    continue;
                }

                // Disregard names composed of invalid file characters.
                string[] names = Values(index, "ait:PrintTitle|ait:WebTitle|ait:HelpTitle");
                if (names.Length > 0 && !string.IsNullOrEmpty(names[0]))
                {
                    path = names.First();
                }
                string htm = string.IsNullOrEmpty(path) ? string.Empty : string.Join(".", path, "htm");
                if (string.IsNullOrEmpty(htm))
                {
                    // Example: an untitled index with ID 9 gives Index9.htm.
                    htm = string.Format("Index{0}.htm", ids.First());
                }
                else
                {
                    // Each invalid file-name character is removed with a regex. The characters *,
                    // ?, \ and | are escaped first, because each is a regex metacharacter.
                    foreach (Char c in Path.GetInvalidFileNameChars())
                    {
                        // The .htm suffix is added before stripping and survives it, since a dot
                        // is a valid file name character. Example on Windows: Q&A: Terms.htm loses
                        // the colon and becomes Q&A Terms.htm.
                        string regex = c.ToString();
                        if (regex.Equals("*") || regex.Equals("?") || regex.Equals("\\") || regex.Equals("|"))
                        {
                            regex = string.Format("\\{0}", regex);
                        }
                        htm = Regex.Replace(htm, regex, string.Empty);
                    }
                }
                names = Values(index, "ait:Object/ait:FolderID");
                // As with tables of contents, only the flat style uses Content, and no alternate
                // path is tried on a clash.
                string folderPath = PathOption.HasFlag(PathGenerationOptions.FlatStyle) ? Path.Combine(RootFolder, "Content") : GetFolder(names.First());
                mOutputPaths[ids.First()] = Path.Combine(folderPath, htm);
                Log(LogLevel.Info, "Index '{0}' resolves to '{1}.'", ids.First(), mOutputPaths[ids.First()]);
                Increment();
            }
            // 7. Identify Tables of figures and generate corresponding source paths and content destination mappings.
            Log(LogLevel.Info, "Identifying TableOfFigures...");
            XmlNodeList figures = mAuthorItDoc.SelectNodes("/ait:AuthorIT/ait:Objects/ait:TableOfFigures", Resolver);
            SetRange(figures.Count);            
            foreach (XmlNode figure in figures)
            {
                Tick("Identifying TableofFigures");
                CheckCancellation();
                string path = string.Empty;
                string[] ids = Values(figure, "ait:Object/ait:ID");
                if (IsTemplate(figure))
                {
                    Increment();
                    continue;
                }

                // Disregard names composed of invalid file characters.
                string[] names = Values(figure, "ait:PrintTitle|ait:WebTitle|ait:HelpTitle");
                if (names.Length > 0 && !string.IsNullOrEmpty(names[0]))
                {
                    path = names.First();
                }
                string htm = string.IsNullOrEmpty(path) ? string.Empty : string.Join(".", path, "htm");
                if (string.IsNullOrEmpty(htm))
                {
                    // Example: an untitled table of figures with ID 5 gives TableOfFigures5.htm; a
                    // title is stripped of invalid file name characters in the same way as an
                    // index title.
                    htm = string.Format("TableOfFigures{0}.htm", ids.First());
                }
                else
                {
                    foreach (Char c in Path.GetInvalidFileNameChars())
                    {
                        string regex = c.ToString();
                        if (regex.Equals("*") || regex.Equals("?") || regex.Equals("\\") || regex.Equals("|"))
                        {
                            regex = string.Format("\\{0}", regex);
                        }
                        htm = Regex.Replace(htm, regex, string.Empty);
                    }
                }
                names = Values(figure, "ait:Object/ait:FolderID");
                // The folder follows the same flat-style rule as indexes and tables of contents.
                string folderPath = PathOption.HasFlag(PathGenerationOptions.FlatStyle) ? Path.Combine(RootFolder, "Content") : GetFolder(names.First());
                mOutputPaths[ids.First()] = Path.Combine(folderPath, htm);
                Log(LogLevel.Info, "Table of figures '{0}' resolves to '{1}.'", ids.First(), mOutputPaths[ids.First()]);
                Increment();
            }
            // 8. Identify gloassaries and generate corresponding source paths and content destination mappings.
            Log(LogLevel.Info, "Identifying Glossaries...");
            XmlNodeList glossaries = mAuthorItDoc.SelectNodes("/ait:AuthorIT/ait:Objects/ait:Glossary", Resolver);
            SetRange(glossaries.Count);
            foreach (XmlNode glossary in glossaries)
            {
                Tick("Identifying Glossaries");
                CheckCancellation();
                string path = string.Empty;
                string[] ids = Values(glossary, "ait:Object/ait:ID");
                if (IsTemplate(glossary))
                {
                    Increment();
                    continue;
                }

                // Disregard names composed of invalid file characters
                string[] names = Values(glossary, "ait:PrintTitle|ait:WebTitle|ait:HelpTitle");
                if (names.Length > 0 && !string.IsNullOrEmpty(names[0]))
                {
                    path = names.First();
                }
                // Unlike the other steps, the extension here is added after stripping, and the
                // folder ignores the path style and the glossary's folder ID. Example: the title
                // Terms gives Terms.flglo, and no title with ID 3 gives Glossary3.flglo.
                string flglo = path;
                if (string.IsNullOrEmpty(flglo))
                {
                    flglo = string.Format("Glossary{0}", ids.First());
                }
                else
                {
                    foreach (Char c in Path.GetInvalidFileNameChars())
                    {
                        string regex = c.ToString();
                        if (regex.Equals("*") || regex.Equals("?") || regex.Equals("\\") || regex.Equals("|"))
                        {
                            regex = string.Format("\\{0}", regex);
                        }
                        flglo = Regex.Replace(flglo, regex, string.Empty);
                    }
                }
                flglo = string.Join(string.Empty, flglo, ".flglo");
                // Every glossary goes to Project/Glossaries under RootFolder, so two glossaries
                // whose stripped names match get the same path.
                mOutputPaths[ids.First()] = Path.Combine(RootFolder, "Project", "Glossaries", flglo);
                Log(LogLevel.Info, "Glossary path for glossary '{0}' resolve to path '{1}.'", ids.First(), mOutputPaths[ids.First()]);
                Increment();
            }
        }
    }
}
