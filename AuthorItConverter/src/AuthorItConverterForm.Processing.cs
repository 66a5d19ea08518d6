/*
 * Turns an exported XML document into a project folder tree under RootFolder. It writes a header
 * and an alias file from collected help-context pairs, copies embedded skin resources, builds a
 * glossary from topic definitions, and runs embedded XSLT stylesheets over single nodes.
 * Stylesheets reach back into the form through the "urn:aic" extension object, where Process sends
 * each node by its local name to a handler that transforms it or, for files, copies or unzips its
 * data on a thread gated by mAffinity. Log is the shared sink for the file, console and message
 * list, and on worker threads it is also a pause point through mPauseSemaphore.
 */
namespace AuthorItConverter {
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.Diagnostics.Eventing.Reader;
  using System.IO;
  using System.IO.Compression;
  using System.Linq;
  using System.Reflection;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Threading;
  using System.Windows.Forms;
  using System.Xml;
  using System.Xml.XPath;
  using System.Xml.Xsl;
  using System.Web;

  using AuthorItConverter.Properties;

  public partial class AuthorItConverterForm : Form {

    /// <description>
    /// Method aggregates collected help context key-value pairs 
    /// then tries to produce legacy style project files
    /// HelpContextInfo.h & FLALI
    /// </description>
    private void GenerateHelpContextInfo() {
      // The alias document starts as a bare root element, and each context pair that parses adds
      // one Map child to it.
      XmlDocument doc = new XmlDocument();
      doc.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8""?>
<CatapultAliasFile/>
");
      string advancedPath = Path.Combine(RootFolder,"Project","Advanced");
      string filePath = Path.Combine( advancedPath, "HelpContextInfo.h");
      string fqAliasFile = Path.Combine( advancedPath, "HelpContextInfo.flali");
      // Alias links are computed relative to this path under RootFolder, so they point from the
      // project root to each target.
      string fqProjectFile = Path.Combine(RootFolder, "dummy.flprj"); // can't pass any specific h2proj file

      // A failure to create the folder is only logged; File.Create below then throws if the folder
      // is still missing.
      try {
        if (!Directory.Exists(advancedPath)) {
          try {
            Directory.CreateDirectory(advancedPath);
          } catch (Exception ioe) {
            Log(ioe);
          }
        }
      } catch (Exception e) {
        Log(e);
      }

      using (TextWriter headerFile = new StreamWriter(File.Create(filePath))) {
        // Zero values get numbers counting up from 1000, so the first two entries with value "0"
        // become 1000 and 1001 in the header.
        int nextMapValue = 1000;
        foreach (KeyValuePair<string, string> pair in mHelpContextStrings) {
          try {
            // Empty pieces are dropped, so "Main Window:42" gives key Main_Window and value 42,
            // and a value with no colon, such as "Intro", is both key and value. An empty value
            // leaves no pieces, First throws, and the catch below logs it and skips that entry.
            string[] pieces = pair.Value.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
            // Each run of whitespace becomes a single underscore, so the key can serve as a
            // #define name.
            string key = Regex.Replace(pieces.First(), @"\s+", "_");
            string value = pieces.Last();
            if (value == "0") {
              value = nextMapValue.ToString();
              ++nextMapValue;
            }
            headerFile.WriteLine(String.Format("#define {0} {1}", key, value));

            XmlNode node = doc.CreateElement("Map");
            XmlAttribute attr = doc.CreateAttribute("Name");
            attr.Value = key;
            node.Attributes.Append(attr);
            attr = doc.CreateAttribute("Link");
            // The pair's key is the target file path, made relative to the project root and given
            // a leading slash.
            attr.Value = "/" + RelativePath(fqProjectFile, pair.Key);
            // When IsSnippet accepts the value, the link's .flsnp name is swapped for the .htm
            // name.
            if (IsSnippet(value)) {
              attr.Value = attr.Value.Replace(".flsnp", ".htm");
            }
            node.Attributes.Append(attr);
            doc.DocumentElement.AppendChild(node);
          } catch(Exception e) { Log(e); }
        }
        // The alias file is saved once, after every pair, while the header writer is still open,
        // so both files come from the same pass.
        doc.Save(fqAliasFile);
        headerFile.Close();
      }
    }

    /// <description>
    /// Output the embedded skin files.
    /// </description>
    protected void GenerateSkins(){
      // Each skin is copied from a manifest resource named by Internal to a file named by
      // External, for example Default.flskn in Project/Skins.
      string skinPath = Path.Combine(RootFolder, "Project", "Skins");
      if (!Directory.Exists(skinPath)) {
        Directory.CreateDirectory(skinPath);
      }
      string path = Path.Combine(skinPath, External("Default", "flskn"));
      StreamOut(Internal("Default", "flskn"), path); 
      path = Path.Combine(skinPath, External("HTML5", "flskn"));
      StreamOut(Internal("HTML5", "flskn"), path); 
    }

    /// <summary>
    /// Method uses provided definitions to produce glossary files
    /// </summary>
    protected void GenerateTopicBasedGlossary(){
      string glossPath = Path.Combine(RootFolder, "Project", "Glossaries");
      if (!Directory.Exists(glossPath)) {
        Directory.CreateDirectory(glossPath);
      }

      // The glossary file is named after the first non-empty print, help or web title of the first
      // Glossary object, and falls back to authorit.flglo when there is none.
      XmlNode node = mAuthorItDoc.SelectSingleNode("/ait:AuthorIT/ait:Objects/ait:Glossary", Resolver);
      string glossName = "authorit.flglo";
      if (node != null) {
        string[] titles = Values( node, "ait:PrintTitle|ait:HelpTitle|ait:WebTitle", "ait", true );
        if (titles != null && titles.Length != 0) {
          string title = titles.Where( s => !String.IsNullOrEmpty(s) ).FirstOrDefault();
          if (!string.IsNullOrEmpty(title)) {
            glossName = GetSafeFileName(title) + ".flglo";
          }
        }
      }

      string outFile = Path.Combine(glossPath, glossName);
      // The file name without its extension prefixes each term id, so glossary file Terms.flglo
      // gives ids Terms.Term0, Terms.Term1 and so on, in definition order.
      string termReferences = Path.GetFileNameWithoutExtension( outFile );
      XmlDocument doc = new XmlDocument();
      doc.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8""?><CatapultGlossary/>");
      int counter = 0;

      // Each definition pair gives one entry: the key is the term text and the value is the linked
      // topic path, given a leading slash.
      foreach (KeyValuePair<string, string> pair in mTopicDefinitions) {
        XmlElement entryNode = doc.CreateElement("GlossaryEntry");
        XmlElement termsNode = doc.CreateElement("Terms");
        XmlElement termNode = doc.CreateElement("Term");
        XmlElement defNode = doc.CreateElement("Definition");

        doc.DocumentElement.AppendChild(entryNode);

        XmlAttribute termAttr = doc.CreateAttribute("glossTerm");
        XmlAttribute stemAttr = doc.CreateAttribute("Stem");
        XmlAttribute ignoreAttr = doc.CreateAttribute("IgnoreCase");
        termAttr.Value = String.Format("{0}.Term{1}", termReferences, counter++);
        stemAttr.Value = String.Empty;
        ignoreAttr.Value = "false";
        entryNode.Attributes.Append(termAttr);
        entryNode.Attributes.Append(stemAttr);
        entryNode.Attributes.Append(ignoreAttr);

        entryNode.AppendChild(termsNode);
        termsNode.AppendChild(termNode);
        termNode.InnerText = pair.Key;
        entryNode.AppendChild(defNode);

        XmlAttribute attr = doc.CreateAttribute("Link");
        defNode.Attributes.Append(attr);
        attr.Value = "/" + pair.Value;
      }

      // Written indented as UTF-8 without a byte order mark.
      using (Stream stm = File.Create(outFile)) {
        using ( XmlWriter xw = new XmlTextWriter( stm, new UTF8Encoding(false) ) {
                                                         Formatting = Formatting.Indented
                                                       } ) {
          doc.WriteTo(xw);
        }
      }
    }

    /// <description>
    /// Transform method that feeds the xslt listed in the internal resources with
    /// a stream of just the XML for the current iterator node.
    /// 
    /// This is more efficient than reading the entire document in numerous times,
    /// especially for snippets.
    /// </description>
    private void Transform(XPathNodeIterator xpni, string outPath, Dictionary<string, string> parms = null, ConformanceLevel conf = ConformanceLevel.Document ) {
      try {
        // In Fragment mode an existing file is appended to, so several fragments can build up in
        // one output; otherwise the file is created or truncated.
        using (FileStream outStream = ( File.Exists(outPath) && conf == ConformanceLevel.Fragment ) ? File.Open(outPath, FileMode.Append) : File.Create(outPath) ) {
          // Only the current node's XML is serialized into the memory stream, so the stylesheet
          // sees that node as its whole document.
          using (MemoryStream xmlStream = new MemoryStream(Encoding.UTF8.GetBytes(xpni.Current.OuterXml))) {
            // The stylesheet is the embedded resource named after the node, so a Variables node
            // uses Variables.xslt, while TitlePage nodes share the Topic stylesheet.
            string style = Internal(xpni.Current.Name.Equals("TitlePage") ? "Topic" : xpni.Current.Name);
            Transform(style, xmlStream, outStream, parms, conf );
            xmlStream.Close();
          }
          outStream.Close();
        }
      } catch(Exception ioe) {
        Log(ioe);
      }
    }

    /// <summary>
    /// Opens the input file and passes its stream to the overload that creates the output file.
    /// </summary>
    private void Transform(string transPath, string inPath, string outPath, Dictionary<string, string> parms = null, ConformanceLevel conf = ConformanceLevel.Document ) {
      using (FileStream inStream = File.OpenRead( inPath )) {
        Transform(transPath, inStream, outPath, parms, conf);
        inStream.Close();
      }
    }

    /// <description>
    /// Transform method that primarily relies on the embedded file
    /// transformation stylesheets XSLT so as to reduce time spent
    /// trying to manage XmlWriter formatting.
    /// </description>
    private void Transform(string transPath, Stream input, string outPath, Dictionary<string, string> parms = null, ConformanceLevel conf = ConformanceLevel.Document ) {
      // Create truncates, so no end of an older, longer file is left in place.
      using (FileStream outStream = File.Create( outPath )) {
        Transform(transPath, input, outStream, parms, conf);
        outStream.Close();
      }
    }

    /// <description>
    /// Standard method for transforming an XML input stream given the XSLT
    /// path and parameter list and an output location.
    /// </description>
    private void Transform(string transPath,  Stream input, Stream output, Dictionary<string, string> parms = null, ConformanceLevel conf = ConformanceLevel.Document ) {
      // Compiled stylesheets are cached in mTransforms by resource name, so each one is loaded
      // once and reused by every later call and thread.
      XslCompiledTransform compiledTransform = null;
      bool load = false;
      // Lookup, insertion and loading all happen under one lock on the form, so two threads never
      // load the same stylesheet at once. GetEmbeddedPictureStream locks the same object.
      lock (this) {
        if (mTransforms.ContainsKey(transPath)) {
          compiledTransform = mTransforms[transPath];
        } else {
          // The true argument compiles the stylesheet with debug information.
          compiledTransform = new XslCompiledTransform(true);
          mTransforms[transPath] = compiledTransform;
          load = true;
        }

        if (load) {
          try {
            // The document() function is off and embedded script blocks are on.
            XsltSettings transSettings = new XsltSettings(false, true);
            // The resolver handles any imports and includes the stylesheet makes while it loads.
            AssemblyResolver resolver = new AssemblyResolver();
            using (Stream inStream = this.GetType().Assembly.GetManifestResourceStream(transPath))
            using (XmlReader inReader = XmlReader.Create(inStream)) {
              compiledTransform.Load(inReader, transSettings, resolver);
            }
          } catch (Exception ex) {
            Log(ex);
          }
        }
      }
      // A fresh argument list per call carries the message handler, this form as the "urn:aic"
      // extension object, and the caller's parameters in the empty namespace.
      XsltArgumentList xsltargs = new XsltArgumentList();
      xsltargs.XsltMessageEncountered += OnXsltMessageEncountered;
      xsltargs.AddExtensionObject("urn:aic", this);

      if (parms != null) {
        foreach (var param in parms) {
          xsltargs.AddParam(param.Key, String.Empty, param.Value);
        }
      }
      try {
        // The writer's conformance follows conf, so Fragment output may have several top-level
        // nodes, as appended outputs need.
        using (XmlWriter xw = XmlWriter.Create(output, new XmlWriterSettings() {
                                                              Indent = true,
                                                              OmitXmlDeclaration = false,
                                                              ConformanceLevel = conf
                                                            })) {
          // Whitespace-only nodes in the input are dropped before the stylesheet sees them.
          using (XmlReader reader = XmlReader.Create(input, new XmlReaderSettings() {
                                                              IgnoreWhitespace = true
                                                            })) {
            // A failed transform is logged and the writer is still closed, so whatever was written
            // up to that point stays in the output.
            try {
                    compiledTransform.Transform(reader, xsltargs, xw); 
            } catch (Exception ex) {
              Log(ex);
            }
            reader.Close();
          }
          xw.Close();
        }
      } catch (Exception uae) {
        Log(uae);
      }
    }

    /// <description>
    /// XML Message handling during transforms.
    /// </description>
    private void OnXsltMessageEncountered(Object sender, XsltMessageEncounteredEventArgs e) {
      // Stylesheet messages take the forms "progress:max:N", "progress:increment:N" or
      // "message:text". Because of the colon split, "message:a:b" logs only "a", and any other
      // first piece is ignored.
      string message = e.Message;
      string[] pieces = message.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
      try {
        // Progress and list updates run on the window's thread. A message with too few pieces
        // throws inside the delegate, Invoke passes that exception back here, and it is logged.
        Invoke(new Action(() => {
          switch (pieces[0]) {
            case "progress":
              switch (pieces[1]) {
                case "max":
                  SetRange(int.Parse(pieces[2]));
                  break;
                case "increment":
                  Increment(int.Parse(pieces[2]));
                  break;
              }
              break;
            case "message":
              Log(LogLevel.Info,pieces[1]);
              break;
          }
        }));
      } catch (Exception e2) {
        Log(e2);
      }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      // F1 opens ReadMe.htm from the entry assembly's folder; the key still goes on to the base
      // handler.
      if (keyData == Keys.F1) {
        String readmeLocation = System.IO.Path.Combine(
          System.IO.Path.GetDirectoryName(
            System.Reflection.Assembly.GetEntryAssembly().Location), "ReadMe.htm");
        try {
          OpenWithShell(readmeLocation);
        } catch (Exception exc) {
          MessageBox.Show(String.Format("{0} : {1}", exc.Message, readmeLocation),
                          "Exception", MessageBoxButtons.OKCancel, MessageBoxIcon.Error);
        }
      }

      return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Opens a file or folder with the program the desktop chooses. Off Windows that is xdg-open:
    /// Mono's shell execute runs only executables.
    /// </summary>
    private static void OpenWithShell(String path) {
      // A backslash directory separator is taken to mean Windows.
      if (Path.DirectorySeparatorChar == '\\') {
        System.Diagnostics.Process.Start(path);
      } else {
        System.Diagnostics.Process.Start("xdg-open", "\"" + path + "\"");
      }
    }

    private void OnPauseButtonClicked(Object sender, EventArgs e) {
      // The button text holds the state. Pause takes the semaphore on the window's thread, so
      // workers block at their next Log call, and Cancel is disabled until Resume releases it.
      if (mPauseButton.Text.Equals("Pause")) {
        mCancelButton.Enabled = false;
        Log(LogLevel.Info, "Processing paused.");
        mPauseSemaphore.Wait();
        mPauseButton.Text = "Resume";
      } else {
        mCancelButton.Enabled = true;
        mPauseSemaphore.Release();
        mPauseButton.Text = "Pause";
        Log(LogLevel.Info, "Processing resumed.");
      }
    }

    private void OnSelectedItemChanged(Object sender, EventArgs e) {
      // The tooltip text is looked up by the combo's selected index, so STYLE_DESCRIPTION must
      // line up with the combo items.
      mContentPathOptionTip.SetToolTip(mPathOptionCombo, STYLE_DESCRIPTION[mPathOptionCombo.SelectedIndex]);
    }

    private void AuthorItConverterForm_VisibleChanged(Object sender, EventArgs e) {
      // In command mode, hiding the form picks the default book and starts the conversion. In
      // window mode, every visibility change turns Convert off until EnableConversion turns it
      // back on.
      if (mCommandConfig != null) {
        if (!Visible) {
          SetDefaultBook();
          OnConvertClick(this, new EventArgs());
        }
      } else {
        mConvertButton.Enabled = false;
      }
    }

    protected override void SetVisibleCore(bool value) {
      base.SetVisibleCore(value);
    }

    protected override void OnShown(EventArgs e) {
      // In command mode the form hides itself, which starts the conversion.
      if (mCommandConfig != null) {
        Visible = false;
      }
    }

    private void OnConvertClick(Object sender, EventArgs e) {
      // Both files and subfolders directly in RootFolder count toward whether the folder is
      // treated as non-empty.
      EnsureFolderExists(RootFolder);

      List<string> files = new List<string>(
          Directory.EnumerateFiles(RootFolder));

      files.AddRange(Directory.EnumerateDirectories(RootFolder));

      bool runConvert = true;
      // Only window mode asks the user; command mode without Clean converts into the non-empty
      // folder without asking and without clearing it.
      if (files.Count > 0) {
        if (mCommandConfig == null || 
           (mCommandConfig != null && !mCommandConfig.Clean)) {
          if (mCommandConfig == null) {
            DialogResult result = MessageBox.Show(this, "Project folder is not empty. Do you want to delete and proceed?", "Author-IT Converter", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
            runConvert = result == DialogResult.OK || result == DialogResult.Yes;
          }
        }
      }

      // The output folder is marked for clearing when it had content and the user agreed, or the
      // command line asked for Clean; a window run that is declined does not convert at all.
      mClearOutputFolder = files.Count > 0 && (mCommandConfig == null || mCommandConfig.Clean);

      // Tag holds the last logged exception, so it is reset along with the list for the new run.
      mMessagesList.Tag = null;
      mMessagesList.Items.Clear();

      if (runConvert) {
        mStatusDropdown.Visible = true;
        // The window grows to make room for the message list.
        Height = (mControlPanel.Height + 20) + 500;
        // The worker is made once and reused. RunWorkerAsync throws if a previous run is still
        // busy.
        if (mConvertWorker == null) {
          mConvertWorker = new BackgroundWorker() {
                             WorkerSupportsCancellation = true,
                           };
          mConvertWorker.DoWork += new DoWorkEventHandler(OnDoWork);
        }
        mConvertWorker.RunWorkerAsync();
      }

      // The settings are saved even when the user declined to convert.
      Settings.Default.LastAuthorItExport = AuthorItFile;
      Settings.Default.LastProjectFolder = RootFolder;
      // The path option is stored as its index in STYLE_ENUMERATIVES, or -1 if it is not there.
      Settings.Default.LastPathOption = Array.IndexOf<PathGenerationOptions>(STYLE_ENUMERATIVES, PathOption);
      Settings.Default.Save();
    }

    private void OnAuthorItProjectBrowseButtonClick(Object sender, EventArgs e) {
      using (OpenFileDialog ofd = new OpenFileDialog {
                                    Filter = "XML Files (*.xml)|*.xml",
                                    FilterIndex = 1
                                  }) {
        DialogResult result = ofd.ShowDialog(this);
        // Whether or not a file was chosen, EnableConversion then re-checks the inputs.
        if ( result == DialogResult.OK || result == DialogResult.Yes ) {
          mAuthorItFileText.Text = ofd.FileName;
        }
      }
      EnableConversion();
    }

    private void OnProjectFolderBrowseButtonClick(Object sender, EventArgs e) {
      using (FolderBrowserDialog ofd = new FolderBrowserDialog()) {
        DialogResult result = ofd.ShowDialog(this);
        if (result == DialogResult.OK || result == DialogResult.Yes) {
          mRootFolderText.Text = ofd.SelectedPath;
        }
      }
      EnableConversion();
    }

    private void OnCancelButtonClick(Object sender, EventArgs e) {
      // While a run is busy, the button only asks the worker to cancel; otherwise it exits the
      // application.
      if (mConvertWorker != null && mConvertWorker.IsBusy) {
        mConvertWorker.CancelAsync();
      } else {
        Application.Exit();
      }
    }

    private void OnAuthorItFileTextChanged(Object sender, EventArgs e) {
      using (BackgroundWorker worker = new BackgroundWorker()) {
        // SetDefaultBook runs off the window's thread, while the cursor changes and
        // EnableConversion are sent back to the window through SafeInvoke.
        worker.DoWork += (object o, DoWorkEventArgs dwe) => {
          Cursor prior = Cursor;
          SafeInvoke(new Action(() => { Cursor = Cursors.WaitCursor; }));
          SetDefaultBook();
          SafeInvoke(new Action(() => { Cursor = prior; EnableConversion(); }));
        };
        worker.RunWorkerAsync();
      }
    }

    protected string Internal(string name, string ext = "xslt") {
      // Builds the manifest resource name from the runtime type's namespace, for example
      // "AuthorItConverter.Topic.xslt" for Internal("Topic").
      return GetType().Namespace + "."+ name + "." + ext;
    }
    protected string External(string name, string ext = "xslt") {
      return String.Format("{0}.{1}", name, ext);
    }

    protected void StreamOut(string intrnl, string external) {
      // An existing target is deleted first. A missing resource makes GetManifestResourceStream
      // return null, so the copy throws and the error is shown in a message box.
      if (File.Exists(external)) {
        File.Delete(external);
      }
      try {
        using (Stream outS = File.Create(external)) {
          using (Stream intS = GetType().Assembly.GetManifestResourceStream(intrnl)) {
            intS.CopyTo(outS);
          }
        }
      } catch (Exception exc) {
        MessageBox.Show(this, exc.Message, "Debug::StreamOut", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    /// <description>
    /// Increase or reset progress bar
    /// </description>
    private void SetRange(int max, int min = 0) {
      // Invoke blocks the caller until the window's thread has run the update; Minimum and Value
      // are set before Maximum.
      Invoke(new Action(() => {
        mProgressBar.Minimum = mProgressBar.Value = min;
        mProgressBar.Maximum = max; mProgressBar.Step = 1;
      }));

    }

    private void Increment(int step = 1) {
      Invoke(new Action(() => {
        mProgressBar.Increment(step);
      }));
    }

    /// <description>
    /// Big boy exception dump with traceback and
    /// inner exception traceback offset.
    /// </description>
    private void Log(Exception e) {
      // The outer message always comes first. When there is an inner exception, its message and
      // stack trace are logged in place of the outer trace.
      Log(LogLevel.Error, e.Message);
      if (e.InnerException != null) {
        Log(LogLevel.Error | LogLevel.Detail, e.InnerException.Message);
        foreach (string trace in e.InnerException.StackTrace.Split(new string[]{Environment.NewLine},StringSplitOptions.RemoveEmptyEntries)) {
          Log(LogLevel.Error | LogLevel.Detail, trace);
        }
      } else if (e.StackTrace != null) {
        foreach (string trace in e.StackTrace.Split(new string[]{Environment.NewLine},StringSplitOptions.RemoveEmptyEntries)) {
          Log(LogLevel.Error | LogLevel.Detail, trace);
        }
      }
      // The last exception is kept on the message list's Tag; OnConvertClick clears it.
      mMessagesList.Tag = e;
    }

    private void Log(LogLevel ll, string msg, params object[] parms) {
      // The Detail flag is removed with XOR so the level name shows without it, for example "Error
      // : Detail : text".
      // A message without parameters is taken as it is, so braces in its text stay literal.
      string text = parms.Length > 0 ? String.Format(msg, parms) : msg;
      string formatted = ll.HasFlag(LogLevel.Detail) ? String.Format("{0} : Detail : {1}", ll ^ LogLevel.Detail, text)
                                                     : String.Format("{0} : {1}", ll, text);
      // Trace-flagged messages go only to the diagnostics trace, tagged with the thread id; all
      // others go to the log file, the console when Verbosity includes Log, and the message list.
      if (!ll.HasFlag(LogLevel.Trace)) {
        string logPath = Path.Combine(RootFolder, "AuthorItConverter.log");
        // The log file is created, truncating any earlier log, on the first message of the run, so
        // RootFolder must already exist by then.
        if (mLogFile == null) {
          mLogFile = new StreamWriter(File.Create(logPath));
        }
        lock (mLogFile) {
          mLogFile.WriteLine(String.Format("{0} : {1}", DateTime.Now.ToString("M-d-y hh:mm:ss"), formatted));
        }
        if (mCommandConfig != null && mCommandConfig.Verbosity.HasFlag(Verbosity.Log)) {
          Console.WriteLine(formatted);
        }
        // From a worker, Invoke waits for the window to add the line, and selecting the last item
        // keeps the list scrolled to the newest message.
        Invoke(new Action(() => {
          mMessagesList.Items.Add(formatted);
          mMessagesList.SelectedIndex = mMessagesList.Items.Count-1;
        }));
      } else {
        System.Diagnostics.Trace.WriteLine(String.Format("TID : {0} : {1}", Thread.CurrentThread.ManagedThreadId, formatted));
      }

      CheckCancellation();
      // Off the window's thread, blocks while the pause button holds the semaphore, then hands it
      // straight back, so every worker log call is a pause point; releasing at once keeps later
      // callers from queuing behind this one. The window's thread never waits here, or Resume
      // could not be clicked.
      if (InvokeRequired) {
        mPauseSemaphore.Wait();
        mPauseSemaphore.Release();
      }
    }

    /// <summary>
    /// Public so stylesheets can call it through the extension object; it always returns true.
    /// </summary>
    public bool Trace(string trace) {
      Log(LogLevel.Info | LogLevel.Trace, trace);
      return true;
    }

    public string Process(XPathNodeIterator xpni) {
      // The first node's local name picks the handler, and names not listed do nothing.
      xpni.MoveNext();
      switch (xpni.Current.LocalName) {
        case "Topic":
        case "TitlePage":
          ProcessTopic(xpni); break;
        case "File":
          ProcessFile(xpni); break;
        case "Book":
          ProcessBook(xpni); break;
       case "Index":
       case "TableOfContents":
       case "TableOfFigures":
          ProcessProxyTopic(xpni); break;
        case "Variables":
          ProcessVariables(xpni); break;
      }
      // The iterator is run to its end, and the empty string return adds no text to the
      // stylesheet's output.
      while (xpni.MoveNext()) {}
      return String.Empty;
    }

    private void ProcessVariables(XPathNodeIterator xpni) {
      string variableSetPath = Path.Combine(RootFolder, "Project", "VariableSets");
      // The Variables node is transformed in Document mode, so each run recreates this file.
      string outFile = Path.Combine(variableSetPath, "Variables.flvar");
      if (!Directory.Exists(variableSetPath)) {
        Directory.CreateDirectory(variableSetPath);
      }
      Transform(xpni, outFile);
    }

    private void ProcessProxyTopic(XPathNodeIterator xpni) {
      XmlDocument doc = new XmlDocument();
      doc.LoadXml( xpni.Current.OuterXml );
      // Nodes that carry a locale ID other than the target one are skipped; nodes without a locale
      // ID are kept.
      if (HasLocID(doc) && !IsTargetLocID(doc)) {
        return;
      }
      // The first object ID is the key into mOutputPaths, so that map must hold an entry for it.
      string[] ids = Values( doc, "ait:Index/ait:Object/ait:ID|ait:TableOfContents/ait:Object/ait:ID|ait:TableOfFigures/ait:Object/ait:ID", "ait", true );
      string[] folders = Values(doc, "//ait:FolderID", "ait", true);

      // Template objects are skipped, and their output folder is not created.
      if (IsTemplate(doc)) {
        return;
      }

      if (folders != null && folders.Length != 0) {
        EnsureFolderExists( folders.First() );
      }

      Transform( xpni, mOutputPaths[ids.First()] );
    }

    /// <summary>
    /// Gathers index entries into mIndexRelations: the first entry text maps to a queue of target
    /// IDs without repeats, so targets 12, 15, 12 under "Printing" give the queue 12, 15.
    /// </summary>
    private void ProcessIndex(XPathNodeIterator xpni) {
      xpni.MoveNext();
      XmlDocument doc = new XmlDocument();
      doc.LoadXml( xpni.Current.OuterXml );
      if (HasLocID(doc) && !IsTargetLocID(doc)) {
        return;
      }
      XPathNodeIterator entries = xpni.Current.Select( XPathExpression.Compile("ait:PrintEntryText|ait:HelpEntryText|ait:WebEntryText", Resolver) );
      XPathNodeIterator targets = xpni.Current.Select( XPathExpression.Compile("ait:Targets/ait:Relation/ait:ID", Resolver) );
      // Only the first of the print, help or web entry texts is used as the key.
      entries.MoveNext(); 
      while (targets.MoveNext()) {
        if (!mIndexRelations.ContainsKey(entries.Current.Value)) {
          mIndexRelations[entries.Current.Value] = new ConcurrentQueue<string>();
        }
        if (!mIndexRelations[entries.Current.Value].Contains(targets.Current.Value)) {
          mIndexRelations[entries.Current.Value].Enqueue(targets.Current.Value);
        }
      }
      // Both iterators are run to their ends before returning.
      while (xpni.MoveNext()) {}
      while (targets.MoveNext()) {}
    }

    private Stream GetEmbeddedPictureStream(string entry) {
      // Decodes the base64 text as a zip archive, extracts its first entry and returns the entry's
      // bytes in a memory stream set back to the start; the caller owns the stream.
      MemoryStream output = new MemoryStream();
      using (Stream inStream = new MemoryStream(GetEmbeddedPictureData(entry))) {
        string temp = String.Empty;
        // Temp-file work is done under the form's lock, the same lock that guards the stylesheet
        // cache, so only one picture is unpacked at a time.
        lock (this) {
          temp = Path.GetTempFileName();
          using (FileStream outTemp = File.OpenWrite(temp)) {
            inStream.CopyTo(outTemp);
            outTemp.Close();
            string tempFile = string.Empty;
            using (ZipArchive archive = ZipFile.Open(temp, ZipArchiveMode.Read, Encoding.UTF8)) {
              try {
                // GetTempFileName creates an empty file, and ExtractToFile throws if its target
                // exists, so that file is deleted before the entry is extracted to its name.
                tempFile = Path.GetTempFileName();
                if (File.Exists(tempFile)) {
                  File.Delete(tempFile);
                }
                archive.Entries.First().ExtractToFile(tempFile);
                using (FileStream picStream = File.OpenRead(tempFile)) {
                  picStream.CopyTo(output);
                  output.Seek(0, SeekOrigin.Begin);
                }
              } catch (IOException ioe) {
                // An IOException is logged only when no extracted file exists, and the finally
                // block removes the temp file in every case.
                if (!File.Exists(tempFile)) {
                  Log(ioe);
                }
              } finally {
                File.Delete(tempFile);
              }
            }
            File.Delete(temp);
          }
        }
        inStream.Close();
      }
      return output;
    }

    private byte[] GetEmbeddedPictureData(string entry) {
      return Convert.FromBase64String(entry);
    }

    private void ProcessFile(XPathNodeIterator xpni, bool bypass = false) {
      if (!bypass) {
        // Unless bypass is set, a slot is taken from mAffinity on the caller's thread before the
        // worker thread starts, which caps how many file threads run at once.
        mAffinity.Wait();
      }

      // Process runs the caller's iterator to its end once this returns, so the thread reads a
      // copy of its own.
      xpni = xpni.Clone();
      ThreadStart ts = new ThreadStart(() => { 
        // Worker threads are recorded in ActiveThreads by managed thread id and removed on each
        // exit path below.
        if (!bypass) { ActiveThreads[Thread.CurrentThread.ManagedThreadId] = Thread.CurrentThread; }
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(xpni.Current.OuterXml);
        if (HasLocID(doc) && !IsTargetLocID(doc)) {
          // Early return for another locale still has to release the slot taken before the thread
          // started, and drop the thread from the active table.
          if (!bypass) { mAffinity.Release();
            Thread thread;
            ActiveThreads.TryRemove(Thread.CurrentThread.ManagedThreadId, out thread);
          }
          return;
        }

        string[] embeddedPicture = Values(doc, "//ait:EmbeddedPicture", "ait", true);
        string[] ids = Values(doc, "//ait:ID", "ait", true);
        string[] folders = Values(doc, "//ait:FolderID", "ait", true);
        string targetPath = string.Empty;

        // The first ID anywhere in the node picks the output path; with no ID or no mapping the
        // path stays empty and nothing is written.
        if (ids != null && ids.Length != 0 && !string.IsNullOrEmpty( ids.First() ) &&
            mOutputPaths.ContainsKey(ids.First())) {
          targetPath = mOutputPaths[ids.First()];
        }

        if (folders != null && folders.Length != 0) {
          EnsureFolderExists(folders.First());
        }

        // An existing target file counts as already written, so the node is skipped and the slot
        // released.
        if (File.Exists(targetPath)) {
          if (!bypass) { mAffinity.Release();
            Thread thread;
            ActiveThreads.TryRemove(Thread.CurrentThread.ManagedThreadId, out thread);
          }
          return;
        }

        if (!string.IsNullOrEmpty(targetPath)) {

          // Embedded picture data wins; without it, the file is copied from its mapped input path,
          // when mInputPaths has one.
          if (embeddedPicture.Length != 0 && !string.IsNullOrEmpty(embeddedPicture.First())) {
            using (Stream inStream = GetEmbeddedPictureStream(embeddedPicture.First())) {
              // The lock is taken on the path string held in mOutputPaths for this ID, so threads
              // writing the same ID's target take turns.
              lock (mOutputPaths[ids.First()]) {
                using (FileStream outStream = File.Open(targetPath, FileMode.Create)) {
                  inStream.CopyTo(outStream);
                }
                inStream.Close();
              }
            }
          } else {
            if (mInputPaths.ContainsKey(ids.First())) {
              try {
                // File.Copy does not overwrite, so a target created by another thread in the
                // meantime makes it throw, and that is logged.
                File.Copy(mInputPaths[ids.First()], mOutputPaths[ids.First()]);
              } catch (Exception cloneExc) {
                Log(cloneExc);
              }
            }
          }
        }

        if (!bypass) {
          mAffinity.Release();
          Thread thread;
          ActiveThreads.TryRemove(Thread.CurrentThread.ManagedThreadId, out thread);
        }
      } );

      // With bypass the work runs at once on the caller's thread, without the mAffinity slot or
      // the ActiveThreads entry.
      if (!bypass) {
        new Thread(ts).Start();
      } else {
        ts();
      }
    }
  }
}
