/*
 * Converts an AuthorIT XML export into a MadCap Flare project folder from a Windows form. The
 * BackgroundWorker handler OnDoWork first resets the shared maps and can empty the output folder.
 * It then runs GeneratePaths, GenerateStyles and GatherIndexEntryRelations, and applies the
 * Project XSLT to write the .flprj file. Once the threads in ActiveThreads have finished or been
 * aborted, it writes the glossary, help context and skin output. Much of the per-run state sits in
 * concurrent collections, and the number of parallel slots is bounded by mAffinity. Properties
 * that read controls from the worker marshal onto the UI thread with Invoke.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.XPath;
using System.Xml.Linq;

namespace AuthorItConverter
{
    /// <summary>
    /// A form for converting an AuthorIT export to a MadCap project
    /// </summary>
    public partial class AuthorItConverterForm : Form
    {
        #region Members
        /// <summary>
        /// Its CancellationPending flag is what CheckCancellation tests, so cancelling this worker
        /// is how a running conversion is stopped.
        /// </summary>
        private BackgroundWorker mConvertWorker;
        /// <summary>
        /// The export queried by every XPath here; Resolver builds its namespace manager over this
        /// document's NameTable.
        /// </summary>
        private XmlDocument mAuthorItDoc = new XmlDocument();
        /// <summary>
        /// When true, OnDoWork deletes every file and subfolder of the project folder before
        /// converting.
        /// </summary>
        private bool mClearOutputFolder = false;
        private ConcurrentDictionary<string, string> mFolderPaths = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Keyed by topic ID; the hint file writes a line only for queued topics that have an entry
        /// here.
        /// </summary>
        private ConcurrentDictionary<string, string> mOutputPaths = new ConcurrentDictionary<string, string>();
        private ConcurrentDictionary<string, string> mInputPaths = new ConcurrentDictionary<string, string>();
        private ConcurrentDictionary<string, string> mAlternateTopicPaths = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// A plain Dictionary, unlike most of the maps here; it is cleared at the start of each
        /// run.
        /// </summary>
        private Dictionary<string, string> mHelpContextStrings = new Dictionary<string, string>();
        /// <summary>
        /// Maps a colon-joined keyword path from ResolveKeywordEntry to the target IDs of its index
        /// entries, each ID queued at most once.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentQueue<string>> mIndexRelations = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
        private Dictionary<string, XslCompiledTransform> mTransforms = new Dictionary<string, XslCompiledTransform>();
        private List<string> mApplicableVariables = new List<string>();
        private Dictionary<string,string> mStyleProperties = new Dictionary<string,string>();
        private SemaphoreSlim mPauseSemaphore = new SemaphoreSlim(1,1);
        /// <summary>
        /// Starts with one slot per processor; an unattended run waits for CurrentCount to climb
        /// back to ProcessorCount before exiting.
        /// </summary>
        private SemaphoreSlim mAffinity = new SemaphoreSlim(Environment.ProcessorCount);
        private ConcurrentDictionary<int, string> mCurrentTopicIDs = new ConcurrentDictionary<int, string>();
        private ConcurrentDictionary<int, string> mCurrentTopicPaths = new ConcurrentDictionary<int, string>();
        /// <summary>
        /// Style object ID to AuthorIT property element name to that element's text, with an empty
        /// string when the element has no text.
        /// </summary>
        private ConcurrentDictionary<string, Dictionary<string, string>> mStyleMap = new ConcurrentDictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Topic IDs in queue order, used for the hint file; OnDoWork replaces it with a new queue
        /// each run instead of clearing it.
        /// </summary>
        private ConcurrentQueue<string> mOutputTopics = new ConcurrentQueue<string>();
        private ConcurrentDictionary<int, XElement> mCurrentList = new ConcurrentDictionary<int, XElement>();
        /// <summary>
        /// Each CSS keyword is paired with the AuthorIT literal of the same meaning in the next
        /// constant.
        /// </summary>
        const string CSS_INHERIT = "inherit";
        const string AIT_INHERIT = "(inherit)";
        const string CSS_INITIAL = "initial";
        const string AIT_INITIAL = "(don't inherit)";

        /// <summary>
        /// Win32 call that fills the caller's char buffer with the short form of a path and returns
        /// its length, or 0 on failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern uint GetShortPathName(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lpszLongPath,
            [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] char[] lpszShortPath,
            int cchBuffer);
        
        /// <summary>
        /// Accepted codes are kept as strings, not integers.
        /// </summary>
        protected string[] _ValidBulletTypes = new string[] { "0", "1", "2", "3", "4", "5", "6" };
        protected string[] _ValidNumberTypes = new string[] { "0", "1", "2", "3", "4" };
        protected string[] _ValidNumberingTypes = new string[] { "1", "2", "3", "4" };
        /// <summary>
        /// Set to null at the start of each run, locked before it is flushed, and closed in
        /// OnDoWork's finally block.
        /// </summary>
        private TextWriter mLogFile;
        /// <summary>
        /// Null for an interactive run; when set, the run is unattended, gets no completion prompt
        /// and ends the process when done.
        /// </summary>
        private CommandConfig mCommandConfig = null;
        private bool mHasEmittedKeywords = false;

        #endregion

        #region Interface
        /// <summary>
        /// Gets the root folder (project location)
        /// </summary>
        private string RootFolder
        {
            // Invoke blocks until the delegate has run, so the captured local holds the text
            // before it is returned on either thread.
            get 
            {
                string root = string.Empty;
                if (this.InvokeRequired)
                {
                    this.Invoke(new System.Action(() => { root = mRootFolderText.Text; }));
                }
                else
                {
                    root = mRootFolderText.Text;
                }
                return root;
            }
        }

        /// <summary>
        /// Gets the AuthorIT Source file
        /// </summary>
        private string AuthorItFile
        {
            get { return mAuthorItFileText.Text;  }
        }

        /// <summary>
        /// Gets the selected path generation option
        /// </summary>
        private PathGenerationOptions PathOption
        {
            // Always goes through Invoke; the combo is filled from STYLE_LITERALS in the
            // constructor, so its index selects the matching entry of STYLE_ENUMERATIVES. If
            // nothing is selected, the index is looked up from SelectedText.
            get 
            {
                PathGenerationOptions opt = PathGenerationOptions.AuthorItStyle;
                this.Invoke(new System.Action(() => 
                { opt = STYLE_ENUMERATIVES[mPathOptionCombo.SelectedIndex > -1 ? mPathOptionCombo.SelectedIndex : mPathOptionCombo.Items.IndexOf(mPathOptionCombo.SelectedText)];  }));
                return opt;
            }
        }

        /// <summary>
        /// Gets the resolver in use
        /// </summary>
        public XmlNamespaceManager Resolver
        {
            // A new manager is built on each get; it binds the "ait" and "MadCap" prefixes that
            // the XPath queries in this class use.
            get 
            { 
                XmlNamespaceManager manager = new XmlNamespaceManager(mAuthorItDoc.NameTable);
                manager.AddNamespace("ait","http://www.authorit.com/xml/authorit");
                manager.AddNamespace("MadCap", MadCapURI);
                return manager; 
            }
        }

        /// <summary>
        /// Gets the namespace URI for madcap
        /// </summary>
        public static string MadCapURI
        {
            get { return "http://www.madcapsoftware.com/Schemas/MadCap.xsd"; }
        }
        #endregion

        #region Events 
        #region Constructors

        /// <summary>
        /// A constructed form
        /// </summary>
        public AuthorItConverterForm(CommandConfig config = null)
        {
            // The config is stored before InitializeComponent and before the saved settings or
            // config values are loaded into the controls.
            mCommandConfig = config;
            InitializeComponent();
            Version v;
            // Items go in the order of STYLE_LITERALS, which keeps combo indexes aligned with
            // STYLE_ENUMERATIVES and with the stored int option.
            for(int index = 0; index < AuthorItConverterForm.STYLE_LITERALS.Length; index++)
            {
                mPathOptionCombo.Items.Add(STYLE_LITERALS[index]);
            }
            // Saved settings are used when there is no config or its input file does not exist;
            // otherwise the config supplies the input file, output folder and path option.
            if(mCommandConfig == null || !File.Exists(mCommandConfig.InputFile))
            {
                mAuthorItFileText.Text = Properties.Settings.Default.LastAuthorItExport;
                mRootFolderText.Text = Properties.Settings.Default.LastProjectFolder;
                mPathOptionCombo.SelectedIndex = Properties.Settings.Default.LastPathOption;
                mPathOptionCombo.SelectedText = mPathOptionCombo.Items[mPathOptionCombo.SelectedIndex].ToString();
            }
            else
            {
                mAuthorItFileText.Text = mCommandConfig.InputFile;
                mRootFolderText.Text = mCommandConfig.OutputFolder;
                mPathOptionCombo.SelectedIndex = (int)mCommandConfig.PathOptions;
            }              
            EnableConversion();
            v = Version.Parse(ProductVersion);
            Text = string.Format("{0} {1}.{2}", Text, v.Major, v.Minor);
        }

        #endregion

        #region Worker
        /// <summary>
        /// Handles the worker thread
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDoWork(object sender, DoWorkEventArgs e)
        {
            // Convert is disabled and Pause enabled for the length of the run; both are set back
            // near the end of this method.
            Invoke(new System.Action(()=> { mConvertButton.Enabled = false; mPauseButton.Enabled = true; }));
            // The export's file name is taken after the last directory separator.
            string[] parts = mAuthorItFileText.Text.Split(new string[]{ Path.DirectorySeparatorChar.ToString() }, StringSplitOptions.RemoveEmptyEntries);
            // For example, export "C:\exp\Guide.xml" with root "D:\proj" gives
            // "D:\proj\Guide.xml", and the ".xml" branch turns it into "D:\proj\Guide.flprj"; a
            // name not ending in ".xml" is used unchanged.
            string outputFile = Path.Combine(new string[]{ mRootFolderText.Text, parts[parts.Length - 1] });
            if (outputFile.EndsWith(".xml"))
            {
                outputFile = string.Join(".", new string[] { outputFile.Substring(0, outputFile.Length - 4), "flprj" });
            }
            
            // Every per-run map is emptied so a second conversion from the same form starts
            // without the earlier run's paths, styles or relations.
            mHelpContextStrings.Clear();
            mFolderPaths.Clear();
            mInputPaths.Clear();
            mOutputPaths.Clear();
            mIndexRelations.Clear();
            mApplicableVariables.Clear();
            mStyleProperties.Clear();
            mRelevantBooks.Clear();
            mTopicDefinitions.Clear();
            mAlternateTopicPaths.Clear();
            mCurrentTopicIDs.Clear();
            mCurrentList.Clear();
            mCurrentTopicPaths.Clear();
            mOutputTopics = new ConcurrentQueue<string>();
            // -1 means no target book or LocID has been chosen yet.
            mTargetBook = -1;
            mTargetLocID = -1;
            mLogFile = null;

            // Top-level files are deleted first and then each top-level directory recursively. An
            // IOException while removing directories is logged and the run carries on.
            if (mClearOutputFolder)
            {
                foreach (var fl in Directory.EnumerateFiles(mRootFolderText.Text))
                {
                    File.Delete(fl);
                }
                var directories = Directory.EnumerateDirectories(RootFolder, "*", SearchOption.TopDirectoryOnly);
                try
                {
                    foreach (var dir in directories)
                    {
                        Directory.Delete(dir, true);
                    }
                }
                catch (IOException ex)
                {
                    Log(ex);
                }
            }
            
            // Paths, styles and index relations are all built before the project transform runs.
            GeneratePaths();

            GenerateStyles();
            GatherIndexEntryRelations();
            // A stale project file is removed first; if the delete fails the error is logged and
            // the transform still runs.
            if (File.Exists(outputFile))
            {
                try
                {
                    File.Delete(outputFile);
                }
                catch (Exception ex)
                {
                    Log(ex);
                }
            }
            
            // Applies the embedded Project stylesheet to the export and writes a full XML document
            // to the .flprj path.
            Transform(Internal("Project", "xslt"), AuthorItFile, outputFile, null, System.Xml.ConformanceLevel.Document);

            // Polls every 100 ms; the budget of 1000 polls, about 100 seconds, resets whenever the
            // thread count drops. The wait therefore ends only when no threads remain or none has
            // finished for that long, and any threads still alive are then aborted.
            int threadCount = ActiveThreads.Count;
            if (threadCount > 0)
            {
                Log(LogLevel.Info, "There are {0} threads active, letting them settle.", threadCount);
                int attempts = 1000;
                while (ActiveThreads.Count > 0 && attempts-- > 0)
                {
                    if (ActiveThreads.Count < threadCount)
                    {
                        threadCount = ActiveThreads.Count;
                        Log(LogLevel.Info, "There are {0} threads active, letting them settle.", threadCount);
                        attempts = 1000;
                    }
                    Thread.Sleep(100);
                }
                foreach (Thread t in ActiveThreads.Values)
                {
                    Log(LogLevel.Info, "Cancelling remaining threads.");
                    if (t.IsAlive)
                        t.Abort();
                }
            }
            // Misc tasks, once the topic threads have gathered glossary terms and help contexts.
            GenerateTopicBasedGlossary();
            GenerateHelpContextInfo();
            GenerateSkins();

            // A null Tag on the message list is taken to mean no errors were recorded.
            if (mMessagesList.Tag == null)
            {
                Invoke(new System.Action(()=>
                {
                    mStatusDropdown.Visible = false;
                    // The title bar height is the screen top of the client area minus the form's
                    // Top; for example 131 minus 100 gives 31. With the cancel button's bottom at
                    // 400, the height becomes 400 + 15 + 31 = 446, hiding the area below that
                    // button.
                    Rectangle screenClientRectangle = RectangleToScreen(this.ClientRectangle);
                    int titleHeight = screenClientRectangle.Top - this.Top;
                    this.Height = mCancelButton.Bottom + 15 + titleHeight;
                }));
            }
            else
            {
                Log(LogLevel.Info, "Errors detected, review messages for details.");
            }

            Invoke(new System.Action(() =>
            {
                // Only asked in interactive runs, since a config means nobody is there to answer.
                if(mCommandConfig == null && MessageBox.Show(this, "Processing completed, would you like to open the project folder?", "Complete", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {
                    OpenWithShell(RootFolder);
                }
            }));
            
            Invoke(new System.Action(() => 
            { 
                mConvertButton.Enabled = true; 
                mPauseButton.Enabled = false; 
            }));

            // Each line of the hint file is "topicId,outputPath". A queued topic with no entry in
            // mOutputPaths, such as one with no folder, was not written and gets no line.
            if (mCommandConfig != null && mCommandConfig.Hint)
            {
                IEnumerable<string> hints = mOutputTopics.Where(item => mOutputPaths.ContainsKey(item)).Select(item => item + "," + mOutputPaths[item]);
                using (StreamWriter hintWriter = new StreamWriter(File.Create(Path.Combine(RootFolder, "topics.hint"))))
                {
                    hintWriter.Write(string.Join(Environment.NewLine, hints));
                }
            }

            try
            {
                if(mCommandConfig != null)
                {
                    // Unattended runs wait until every affinity slot is released. The cooldown
                    // only drops on 30 ms polls where the count did not change, so about 100
                    // stalled polls (about 3 s) end the wait. After that the process exits with
                    // -1; Exit skips the finally below, so the log is flushed first.
                    int cooldown = 100;
                    int currentCount = mAffinity.CurrentCount;
                    while(mAffinity.CurrentCount != Environment.ProcessorCount && cooldown > 0)
                    {
                        if (currentCount == mAffinity.CurrentCount)
                        {
                            cooldown--;
                        }
                        currentCount = mAffinity.CurrentCount;
                        Thread.Sleep(30);
                    }
                    lock (mLogFile) { mLogFile.Flush(); }
                    Environment.Exit(-1);
                }
            }
            finally
            {
                // Drops the large per-run maps and closes the log; in an unattended run,
                // Environment.Exit leaves before this block.
                mApplicableVariables.Clear();
                mInputPaths.Clear();
                mOutputPaths.Clear();
                mStyleMap.Clear();
                mStyleProperties.Clear();
                mLogFile.Close();
                GC.Collect();
            }
        }
        #endregion

        #region Support

        /// <summary>
        /// Puts the id between the base name and the extension, so "topic.htm" with id "42" becomes
        /// "topic42.htm". If the Path methods throw, the name is split by hand at the last dot. A
        /// dot at position 0, or no dot at all, means no extension, so ".htm" with "42" gives
        /// ".htm42".
        /// </summary>
        public static string AlternateFileName(string fileName, string id)
        {
            string extension = string.Empty;
            string root = string.Empty;
            try
            {
                extension = Path.GetExtension(fileName);
                root = Path.GetFileNameWithoutExtension(fileName);
            }
            catch(Exception)
            {
                extension = fileName.LastIndexOf(".") > 0 ? fileName.Substring(fileName.LastIndexOf(".")) : string.Empty;
                root = !string.IsNullOrEmpty(extension) ? fileName.Substring(0, fileName.LastIndexOf(extension)) : fileName;
            }
            return string.Format("{0}{1}{2}", root, id, extension);
        }

        /// <summary>
        /// Generates the character styling output
        /// </summary>
        private void GenerateStyles()
        {
            // Writes one CSS rule per AuthorIT Style object into
            // Content/Resources/Stylesheets/authorit.css. File.Create overwrites any earlier file,
            // and the folder is created first if it does not exist.
            XmlNodeList styles = mAuthorItDoc.SelectNodes("/ait:AuthorIT/ait:Objects/ait:Style", this.Resolver);
            Log(LogLevel.Info, "Generating styles...");
            SetRange(styles.Count, 0);
            string styleDirectory = Path.Combine(RootFolder, "Content", "Resources", "Stylesheets");
            string cssFile = Path.Combine(styleDirectory, "authorit.css");
            if(!Directory.Exists(styleDirectory))
            {
                Directory.CreateDirectory(styleDirectory);
            }
            using(TextWriter tw = new StreamWriter(File.Create(cssFile)))
            {
                foreach(XmlNode style in styles)
                {
                    // A style is keyed by its first object ID; its mStyleMap entry is replaced, so
                    // a repeated ID keeps only the last style's properties.
                    var ids = Values(style, "ait:Object/ait:ID", "ait", true);
                    mStyleMap[ids.First()] = new Dictionary<string,string>();
                    var name = GetStyleName(style);
                    Log(LogLevel.Info, string.Format("Generating style {0}", ids.First()));
                    // Opens the rule as ".name{" followed by a newline, with the selector name
                    // taken from GetStyleName.
                    tw.Write(string.Format(".{0}{1}\n", name, "{"));
                    foreach(XmlNode node in style.SelectNodes(
                        "ait:Number|"+
                        "ait:Numbering|"+
                        "ait:WebBulletStyle|"+
                        "ait:Bullet|"+
                        "ait:WebBackAttach|"+
                        "ait:WebBackColour|"+
                        "ait:WebBackPositionX|"+
                        "ait:WebBackPositionY|"+
                        "ait:WebBackRepeat|"+
                        "ait:WebBackURL|"+
                        "ait:WebBorderColourBottom|"+
                        "ait:WebBorderColourLeft|"+
                        "ait:WebBorderColourRight|"+
                        "ait:WebBorderColourTop|"+
                        "ait:WebBorderStyleBottom|"+
                        "ait:WebBorderStyleLeft|"+
                        "ait:WebBorderStyleRight|"+
                        "ait:WebBorderStyleTop|"+
                        "ait:WebBorderWidthBottom|"+
                        "ait:WebBorderWidthLeft|"+
                        "ait:WebBorderWidthRight|"+
                        "ait:WebBorderWidthTop|"+
                        "ait:WebClear|"+
                        "ait:WebFloat|"+
                        "ait:WebFontColor|"+
                        "ait:WebFontName|"+
                        "ait:WebFontSize|"+
                        "ait:WebFontStyle|"+
                        "ait:WebFontVariant|"+
                        "ait:WebFontWeight|"+
                        "ait:WebLetterSpacing|"+
                        "ait:WebLineHeight|"+
                        "ait:WebMarginBottom|"+
                        "ait:WebMarginLeft|"+
                        "ait:WebMarginRight|"+
                        "ait:WebMarginTop|"+
                        "ait:WebPaddingBottom|"+
                        "ait:WebPaddingLeft|"+
                        "ait:WebPaddingRight|"+
                        "ait:WebPaddingTop|"+
                        "ait:WebTextAlign|"+
                        "ait:WebTextDecoration|"+
                        "ait:WebTextIndent|"+
                        "ait:WebTextTransform|"+
                        "ait:WebVerticalAlign|"+
                        "ait:WebWhiteSpace|"+
                        "ait:WebWidth|"+
                        "ait:WebWordSpacing|" +
                        "ait:FontName|" +
                        "ait:FontColour|" +
                        "ait:FontSubscript|" +
                        "ait:FontSuperscript|" +
                        "ait:FontSize|" +
                        "ait:FontUnderline|" +
                        "ait:FontItalics|"+
                        "ait:OutlineLevel" , this.Resolver))
                    {
                        // The element is first recorded with an empty value, then overwritten with
                        // its first text node when it has one. An empty string is still pushed, so
                        // elements without text reach PopStyleProperties as well.
                        var names = Values(node, "text()", "ait", true);
                        mStyleMap[ids.First()][node.Name] = string.Empty;
                        if (names.Count() > 0)
                        {
                            mStyleMap[ids.First()][node.Name] = names.First();
                            PushStyleProperty(ids.First(), node.Name, names.First());
                        }
                        else
                        {
                            PushStyleProperty(ids.First(), node.Name, string.Empty);
                        }
                    }
                    // The popped entries are written in the order PopStyleProperties returns them;
                    // each entry's Value is written into the rule as it is.
                    var values = PopStyleProperties();
                    while(values.MoveNext())
                    {
                        tw.Write(values.Current.Value);
                    }
                    // Writes "}" followed by a blank line, closing the rule opened above.
                    tw.Write("{0}\n\n", "}");
                    this.Increment(1);
                }
            }
        }

        /// <summary>
        /// Starts a fresh visited list, so each top-level lookup does its own cycle detection.
        /// </summary>
        private string ResolveKeywordEntry(string id)
        {
            return ResolveKeywordEntry(id, new List<string>());
        }

        /// <summary>
        /// Builds a colon-separated keyword path from the top of the index tree down to this entry.
        /// For example, entry B whose index node is a child of entry A's node gives "A text:B
        /// text". The parent is found through the index node whose child carries this id, and that
        /// parent id is then resolved again as an IndexEntry. The entry text is the first of the
        /// print, help and web texts in document order. An id with no matching IndexEntry yields an
        /// empty string.
        /// </summary>
        private string ResolveKeywordEntry(string id, List<string> stack)
        {
            Log(LogLevel.Info, "Resolving " + id);
            XmlNodeList keyword = mAuthorItDoc.SelectNodes(string.Format("/ait:AuthorIT/ait:Objects/ait:IndexEntry[ait:Object/ait:ID/text() = '{0}']", id), this.Resolver);
            if (keyword.Count > 0)
            {
                XmlNode entry = keyword.Item(0);
                string[] keywords = Values(entry, "ait:PrintEntryText|ait:HelpEntryText|ait:WebEntryText", "ait", true);
                var relation = Values(mAuthorItDoc, string.Format("/ait:AuthorIT/ait:Objects/ait:Index/ait:IndexNodes//ait:Node[ait:ChildNodes/ait:Node/@id = '{0}']/@id", id), "ait", true);
                // If the parent id has already been visited, the walk stops there and the entry's
                // own text is returned, so a cyclic index tree cannot recurse forever.
                if (relation.Length > 0 && stack.Contains(relation.First()))
                {
                    return keywords.First();
                }
                else if(relation.Length > 0)
                {
                    // The id is recorded before recursing; that list is what the cycle check above
                    // looks for.
                    stack.Add(id);
                    Log(LogLevel.Info, "Joining " + relation.First() + " with " + keywords.First());
                    return string.Join(":", new[]{ResolveKeywordEntry(relation.First(), stack), keywords.First()});
                }
                else
                {
                    return keywords.First();
                }
                
            }
            return string.Empty;
        }

        /// <summary>
        /// General fixup method for relation resolution.
        /// </summary>
        private void GatherIndexEntryRelations()
        {
            // Index entries that have a LocID other than the target one are skipped. Entries
            // without a LocID are always kept.
            XmlNodeList entries = mAuthorItDoc.SelectNodes("/ait:AuthorIT/ait:Objects/ait:IndexEntry", this.Resolver);
            Log(LogLevel.Info, "Gathering index relations...");
            this.SetRange(entries.Count, 0);
            foreach(XmlNode entry in entries)
            {
                if (HasLocID(entry) && !IsTargetLocID(entry))
                {
                    continue;
                }
                string[] relations = Values(entry, "ait:Targets/ait:Relation/ait:ID", "ait", true);
                string[] ids = Values(entry, "ait:Object/ait:ID", "ait", true);
                // All entries whose resolved paths are equal share one queue, so their targets are
                // merged under one keyword.
                string manifest = ResolveKeywordEntry(ids.First());
                foreach (var relation in relations)
                {
                    if (!mIndexRelations.ContainsKey(manifest))
                    {
                        mIndexRelations[manifest] = new ConcurrentQueue<string>();
                    }
                    // Contains is a linear scan of the queue, used so each target ID appears at
                    // most once per keyword.
                    if (!mIndexRelations[manifest].Contains(relation))
                    {
                        mIndexRelations[manifest].Enqueue(relation);
                    }
                }
                this.Increment(1);
            }
        }

        /// <summary>
        /// Cancellation is raised as an exception so the whole conversion unwinds from any depth.
        /// The message is logged first on the UI thread. Threads the form starts itself (in
        /// ActiveThreads) finish their item and give back their slot instead, since an exception
        /// leaving them would end the program; the worker stops at its next check.
        /// </summary>
        private void CheckCancellation()
        {
            // The message is added on the UI thread, and SelectedIndex scrolls the list to the new
            // last line before the exception is thrown.
            if(mConvertWorker.CancellationPending && !ActiveThreads.ContainsKey(Thread.CurrentThread.ManagedThreadId))
            {
                string cancelled = string.Format("{0} : {1}", LogLevel.Info, "Processing cancelled.");
                Invoke(new System.Action(() =>
                {
                    mMessagesList.Items.Add(cancelled);
                    mMessagesList.SelectedIndex = mMessagesList.Items.Count - 1;
                }));
                throw new System.Exception("Processing cancelled.");
            }
        }


        /// <summary>
        /// Chooses the smallest distinct LocID in the whole export as the target; for example
        /// LocIDs 3, 1, 3 give 1. If none exist, mTargetLocID keeps its current value. A LocID that
        /// is not an integer makes int.Parse throw.
        /// </summary>
        private void SelectTargetLocID()
        {
            string[] ids = Values(mAuthorItDoc, "//ait:LocID", "ait", true);
            List<int> list = new List<int>();
            foreach (string id in ids)
            {
                int newId = int.Parse(id);
                if (!list.Contains(newId))
                {
                    list.Add(newId);
                }
            }

            if (list.Count > 0)
            {
                list.Sort();
                mTargetLocID = list.First();
            }
        }

        /// <summary>
        /// Constructs a series of output paths based on given relative input file names and 
        /// input folders.
        /// </summary>
        /// <param name="inputFolders">The relative lookup locations of the file</param>
        /// <param name="inputFileNames">The relative names of the files to discern.</param>
        /// <returns>Path based upon the relative input file locations.</returns>
        private string[] GenerateSearchPaths(string[] inputFolders, string[] inputFileNames)
        {
            // Results are ordered folder first, then file name within each folder, with repeats
            // dropped; folders {"a","b"} and files {"x"} give "a\x" then "b\x". Path.Combine
            // returns a rooted file name unchanged, so a rooted name shows up once, whatever the
            // number of folders.
            List<string> paths = new List<string>();
            // All checked paths
            foreach (var folder in inputFolders)
            {
                foreach (var fileName in inputFileNames)
                {
                    string path = Path.Combine(folder, fileName);
                    if (!paths.Contains(path))
                    {
                        paths.Add(path);
                    }
                }
            }

            // Return them
            return paths.ToArray();
        }
        #endregion

        #endregion
    }
}
