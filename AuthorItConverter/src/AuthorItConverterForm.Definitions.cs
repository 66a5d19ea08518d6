/*
 * Holds the shared definitions for the converter form. An XML resolver serves "aic:" URIs from
 * resources embedded in the assembly. A table maps Author-it style properties to CSS, and lookup
 * arrays cover bullets, numbering and content path styles. Small helpers extract XPath text, strip
 * invalid file and path characters, find image file extensions and draw a console progress
 * spinner. Target ids, the book and topic dictionaries, the spinner position and the last phase
 * live in static fields, so all instances of the form share them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace AuthorItConverter {
	/// <summary>
	/// Represents the central Author-it Project Converter interface.
	/// </summary>
	public partial class AuthorItConverterForm:Form {
		/// <summary>
		/// Represents the loader class in the <see cref="XmlResolver"/> stack.
		/// </summary>
		private class AssemblyResolver:XmlUrlResolver {
			/// <summary>
			/// Resolves relative URI sent by the <see cref="XPathNavigator"/> class.
			/// </summary>
			/// <param name="baseUri">The base <see cref="Uri"/>.</param>
			/// <param name="relativeUri">The <see cref="Uri"/> of the relative path.</param>
			/// <returns>A new <see cref="Uri"/> representing the <paramref name="relativeUri"/>.</returns>
			public override Uri ResolveUri(Uri baseUri,string relativeUri) {
				// A relative string that starts with "aic:" is made into an absolute Uri as it
				// stands, without resolving it against baseUri, so GetEntity later sees the "aic"
				// scheme; any other string gets the default resolution against baseUri.
				return relativeUri.StartsWith("aic:") ? new Uri(relativeUri) : base.ResolveUri(baseUri,relativeUri);
			}
			/// <summary>
			/// Realizes the referenced <paramref name="absoluteUri"/> as a manifest resource reference inside of the assembly.
			/// </summary>
			/// <param name="absoluteUri">The <see cref="Uri"/> representing the absolute path to a resource.</param>
			/// <param name="role">The ignored assembly qualification.</param>
			/// <param name="ofObjectToReturn">The sent object type that is to be realized.</param>
			/// <returns>The requested <see cref="Stream"/> is <paramref name="absoluteUri"/> has the <see cref="Uri.Scheme"/> of <c>aic</c>, otherwise <c>null</c>.</returns>
			public override Object GetEntity(Uri absoluteUri,String role,Type ofObjectToReturn) {
				return absoluteUri.Scheme == "aic" ? GetType().Assembly.GetManifestResourceStream(absoluteUri.ToString().Replace("aic://x/","AuthorItConverter.").Replace("/",String.Empty)) : base.GetEntity(absoluteUri,role,ofObjectToReturn);
			}
		}
		/// <summary>
		/// Members are distinct powers of two so they can be combined, for example Warning|Error
		/// gives 6.
		/// </summary>
		[Flags]
		private enum LogLevel:Int32 {
			Info=1,
			Warning=2,
			Error=4,
			Detail=8,
			Trace=16
		}
		#region _Properties_
		private static int mTargetLocID = -1;
		private static int mTargetBook = -1;
		private static Dictionary<Int32, XmlNode> mRelevantBooks = new Dictionary<Int32, XmlNode>();
		private static Dictionary<String, String> mTopicDefinitions = new Dictionary<String, String>();

		private static String[] QUOTE_SPACES_OF = new String[] { 
		  "font-name"
		};
		private static String[] CONDENSING_SUFFIXES = new String[]{
			" mm", " pt", " px", " cm", " %"
		};
		private static String FONT_FALLBACKS = "verdana, arial, helvetica, sans-serif";
		/// <summary>
		/// Each row has five entries: the Author-it property name, the CSS property, a value, a
		/// pipe-separated list of CSS keywords, and a CSS template. Where the CSS property is null,
		/// the fifth entry is complete CSS declarations. The font-family template is built with
		/// "{0}" passed as its own argument, so the result keeps a placeholder: "\"{0}\",verdana,
		/// arial, helvetica, sans-serif". Several CSS properties appear in more than one row: both
		/// background position rows give background-position, and FontName and WebFontName both
		/// give font-family.
		/// </summary>
		private static String[][] mcStyleMappingTable = new String[][] {
			// These translate certain properties
			new String[]{"Number","list-style-type",null,"decimal|lower-alpha|upper-alpha|lower-roman|upper-roman",null},
			new String[]{"FontName","font-family",null,null,String.Format("\"{0}\",{1}","{0}",FONT_FALLBACKS)},
			new String[]{"FontSize","font-size","0",null,null},
			new String[]{"FontUnderline",null,null,null,"text-decoration: underline;"},
			new String[]{"FontBold",null,null,null,"font-weight: bold;"},
			new String[]{"FontSuperscript",null,null,null,String.Format("font-size: 50%;{0}"+
				"	top: -0.5em;{0}"+
				"	line-height: 0;{0}"+
				"	position: relative;{0}"+
				"	vertical-align: baseline;",Environment.NewLine)},
			new String[]{"FontSubscript",null,null,null,String.Format("font-size: 50%;{0}"+
				"	bottom: -0.25em;{0}"+
				"	line-height: 0;{0}"+
				"	position: relative;{0}"+
				"	vertical-align: baseline;",Environment.NewLine)},

			// These are standard CSS properties that can map directly to the Author-it web properties
			new String[]{"WebBackAttach","background-attachment","scroll","scroll|fixed|local|initial|inherit",null},
			new String[]{"WebBackColour","background-color","transparent",null,null},
			new String[]{"WebBackPositionX","background-position","0%",null,null},
			new String[]{"WebBackPositionY","background-position","0%",null,null},
			new String[]{"WebBackRepeat","background-repeat","repeat","repeat|repeat-x|repeat-y|no-repeat|initial|inherit",null},
			new String[]{"WebBackURL","background-image",String.Empty,null,null},
			new String[]{"WebBorderColourBottom","border-bottom-color",null,null,null},
			new String[]{"WebBorderColourLeft","border-left-color",null,null,null},
			new String[]{"WebBorderColourRight","border-right-color",null,null,null},
			new String[]{"WebBorderColourTop","border-top-color",null,null,null},
			new String[]{"WebBorderStyleBottom","border-bottom-style","(none)",null,null},
			new String[]{"WebBorderStyleLeft","border-left-style","(none)",null,null},
			new String[]{"WebBorderStyleRight","border-right-style","(none)",null,null},
			new String[]{"WebBorderStyleTop","border-top-style","(none)",null,null},
			new String[]{"WebBorderWidthBottom","border-bottom-width","medium",null,null},
			new String[]{"WebBorderWidthLeft","border-left-width","medium",null,null},
			new String[]{"WebBorderWidthRight","border-right-width","medium",null,null},
			new String[]{"WebBorderWidthTop","border-top-width","medium",null,null},
			new String[]{"WebClear","clear","(none)","none|left|right|both|initial|inherit",null},
			new String[]{"WebFloat","float","(none)","none|left|right|initial|inherit",null},
			new String[]{"WebFontColor","color",null,null,null},
			new String[]{"WebFontName","font-family",null,null,String.Format("\"{0}\",{1}","{0}",FONT_FALLBACKS)},
			new String[]{"WebFontSize","font-size","medium",null,null},
			new String[]{"WebFontStyle","font-style","(normal)","normal|italic|oblique|initial|inherit",null},
			new String[]{"WebFontVariant","font-variant","(normal)","normal|small-caps|initial|inherit",null},
			new String[]{"WebFontWeight","font-weight","(normal)","normal|bold|bolder|lighter|number|initial|inherit",null},
			new String[]{"WebLetterSpacing","letter-spacing","(normal)",null,null},
			new String[]{"WebLineHeight","line-height","(normal)",null,null},
			new String[]{"WebMarginBottom","margin-bottom","0",null,null},
			new String[]{"WebMarginLeft","margin-left","0",null,null},
			new String[]{"WebMarginRight","margin-right","0",null,null},
			new String[]{"WebMarginTop","margin-top","0",null,null},
			new String[]{"WebPaddingBottom","padding-bottom","0 pt",null,null},
			new String[]{"WebPaddingLeft","padding-left","0 pt",null,null},
			new String[]{"WebPaddingRight","padding-right","0 pt",null,null},
			new String[]{"WebPaddingTop","padding-top","0 pt",null,null},
			new String[]{"WebTextAlign","text-align","left","left|right|center|justify|initial|inherit",null},
			new String[]{"WebTextDecoration","text-decoration","(none)","none|underline|overline|line-through|initial|inherit",null},
			new String[]{"WebTextIndent","text-indent","0",null,null},
			new String[]{"WebTextTransform","text-transform","(none)","none|capitalize|uppercase|lowercase|initial|inherit",null},
			new String[]{"WebVerticalAlign","vertical-align","Baseline",null,null},
			new String[]{"WebWhiteSpace","white-space","(normal)","normal|nowrap|pre|pre-line|pre-wrap|initial|inherit",null},
			new String[]{"WebWidth","width","(auto)",null,null},
			new String[]{"WebWordSpacing","word-spacing","(normal)",null,null}
		};
		private static String[] LIST_PROPS = new String[] { 
		  "list-style-type",	// 0 - bullets & numbering
			"list-style-image" // 1 - images for bullets
		};
		/// <summary>
		/// Entries follow the order of BulletTypes, Round = 0 through Check = 6, giving seven
		/// entries for seven members. Keep both in step when adding a bullet.
		/// </summary>
		private static String[] TEXT_BULLETS = new String[] {
		  "&#8226;",	// Round
			"&#9670;",	// Diamond
			"&#9642;",	// Square (filled)
			"&#9633;",	// Square (hollow)
			"&#10070;", // Four diamonds
			"&rarr;",		// Arrow
			"&#10003;"	// Check
		};
		/// <summary>
		/// Entries follow the order of NumberTypes, Integer = 0 through UpperRoman = 4, and repeat
		/// the keyword list of the Number row in the style table.
		/// </summary>
		private static String[] NUMBER_BULLETS = new String[] {
		  "decimal",
			"lower-alpha",
			"upper-alpha",
			"lower-roman",
			"upper-roman"
		};
		protected enum BulletTypes {
		  Round,
			Diamond,
			Square,
			HollowSquare,
			FourDiamonds,
			Arrow,
			Check
		}
		protected enum NumberTypes {
		  Integer,
			LowerAlpha,
			UpperAlpha,
			LowerRoman,
			UpperRoman
		}
		/// <summary>
		/// Numbering starts at 1, so None = 1, Number = 2, Bullet = 3 and Skip = 4. The default
		/// value 0 matches no named member.
		/// </summary>
		protected enum NumberingTypes {
		  None=1,
			Number,
			Bullet,
			Skip
		}
		/// <summary>
		/// STYLE_LITERALS, STYLE_DESCRIPTION and STYLE_ENUMERATIVES are parallel arrays: one index
		/// selects the label, the description and the PathGenerationOptions value of the same
		/// style, so all three must keep the same length and order.
		/// </summary>
		private static String[] STYLE_LITERALS = new String[] {
			"Author-it","Flat","Condensed"
		};
		private static String[] STYLE_DESCRIPTION = new String[] {
		  "Uses the Author-It folder structure for all content.",
			"Uses the Flare folder structure for content, and places all topics in the Content folder.",
			"Uses a combination of the Author-it and Flare folder structures, removing intermediate folders that don't contain topics."
		};
		private static PathGenerationOptions[] STYLE_ENUMERATIVES = new PathGenerationOptions[] {
			PathGenerationOptions.AuthorItStyle,
			PathGenerationOptions.FlatStyle,
			PathGenerationOptions.CondensedStyle
		};
		/// <summary>
		/// Spinner marks shown by Tick; the step index cycles through them modulo the array length.
		/// </summary>
		private static String[] mConsoleProcessingSignifiers = new String[] {
		  "/", "-", @"\", "|"
		};
		private static Int32 mConsoleProcessingStep = 0;
		private static String mConsoleLastPhase = String.Empty;
		/// <summary>
		/// A concurrent dictionary of threads keyed by an integer, held statically so it is shared
		/// across form instances and can be read and changed from several threads.
		/// </summary>
		private static ConcurrentDictionary<Int32,Thread> ActiveThreads { get; } = new ConcurrentDictionary<Int32, Thread>();
		/// <summary>
		/// Two items are equal when both Id and Title match. The hash is taken from the "Id :
		/// Title" text, so equal items always hash alike.
		/// </summary>
		protected class BookItem {
			public Int32 Id { get; set; }
			public String Title { get; set; }
			public override string ToString() {
				return String.Format("{0} : {1}", Id, Title);
			}
			public override int GetHashCode() {
				return ToString().GetHashCode();
			}
			public override bool Equals(object obj) {
				var bi = obj as BookItem;
				return (bi != null) && (Id == bi.Id) && (Title == bi.Title);
			}
		}
		#endregion
		/// <summary>
		/// Returns the text of each node matched by xpath, in document order, falling back to Value
		/// when InnerText is null. The array is sized from the match count, so no match gives an
		/// empty array.
		/// </summary>
		public static String[] Values(XmlNode node,String xpath,XmlNamespaceManager resolver) {
			XmlNodeList nodes = node.SelectNodes(xpath,resolver); String[] values = new String[nodes.Count]; Int32 i = 0;
			foreach(XmlNode entry in nodes) values[i++] = entry.InnerText??entry.Value;
			return values;
		}
		/// <summary>
		/// The encoder's first extension, such as "*.JPG" of "*.JPG;*.JPEG;*.JPE;*.JFIF", loses its
		/// first two characters and is lower-cased to "jpg".
		/// </summary>
		private String GetImageExtension(System.Drawing.Imaging.ImageFormat fmt) { return System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().FirstOrDefault(x=>x.FormatID==fmt.Guid).FilenameExtension.Split(';')[0].Substring(2).ToLower(); }
		/// <summary>
		/// In command mode with Progress verbosity, shows the phase and the next spinner mark on one
		/// console line; a new phase starts a new line.
		/// </summary>
		void Tick(String phase) {
			// Writes nothing unless the form runs from a command configuration whose verbosity
			// includes Progress.
			if(mCommandConfig==null || !mCommandConfig.Verbosity.HasFlag(Verbosity.Progress)) return;
			if(mConsoleLastPhase!=phase) {
				// Ends the previous phase's console line before a new phase starts. On the first
				// call the last phase is empty, so no blank line is written.
				if(mConsoleLastPhase.Length>0) Console.WriteLine();
				mConsoleLastPhase=phase;
			}
			// The step advances before writing, so the first mark shown is "-" (index 1). After
			// "|" (index 3) it wraps back to "/".
			mConsoleProcessingStep=(mConsoleProcessingStep+1)%mConsoleProcessingSignifiers.Length;
			Console.Write("\r{0} {1}",phase,mConsoleProcessingSignifiers[mConsoleProcessingStep]);
		}
		/// <summary>
		/// Deletes each character that Path.GetInvalidFileNameChars reports, for example "a:b?.htm"
		/// becomes "ab.htm" on Windows. Null or empty input is returned unchanged.
		/// </summary>
		protected String GetSafeFileName(String inpt) {
			String outp = inpt;
			if(String.IsNullOrEmpty(outp)) { return outp; }
			foreach(Char c in Path.GetInvalidFileNameChars()) outp = outp.Replace(c.ToString(),String.Empty);
			return outp;
		}
		/// <summary>
		/// Uses the smaller invalid-path set, so directory separators such as "\" are kept while
		/// other rejected characters are removed. Null or empty input is returned unchanged.
		/// </summary>
		protected String GetSafePathName(String inpt) {
			String outp = inpt;
			if(String.IsNullOrEmpty(outp)) { return outp; }
			foreach(Char c in Path.GetInvalidPathChars()) outp = outp.Replace(c.ToString(),String.Empty);
			return outp;
		}
		/// <summary>
		/// Describes one list's bullet, numbering and number style together with its nesting depth.
		/// </summary>
		protected class ListInfo {
			public BulletTypes BulletType { get; set; }
			public NumberingTypes NumberingType { get; set; }
			public NumberTypes NumberType { get; set; }
			/// <summary>
			/// Converts the one-based DefinedLevel to a zero-based level, clamping zero or negative
			/// values to 0. For example, DefinedLevel 3 gives 2, and both 1 and 0 give 0.
			/// </summary>
			public Int32 Level {
				get {
					if(DefinedLevel<=0) return 0; return DefinedLevel-1;
				}
			}
			public Int32 DefinedLevel { get; set; }
		}
	}
}
