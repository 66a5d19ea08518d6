/*
 * Converts AuthorIT export data, queried from mAuthorItDoc under the "ait" prefix, into
 * MadCap-style output through public helpers that return strings, booleans and XPath node
 * iterators. Variable references in angle brackets become MadCap:variable elements or
 * [%=Variables.x%] tokens, and every name used is recorded in mApplicableVariables. Links are
 * resolved to relative paths through mOutputPaths. List paragraphs are buffered per thread in
 * mCurrentList by PushListNode and then rebuilt by PopListNodes into nested ul/ol trees through
 * the recursive AddListItem; PopListNodes resets the buffer, which IsListStackEmpty reports. Topic
 * IDs are likewise kept per managed thread ID in mCurrentTopicIDs.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Win32;

using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;

namespace AuthorItConverter
{
	public partial class AuthorItConverterForm : Form
	{
		/// <summary>
		/// Replaces each CONDENSING_SUFFIXES entry found in value with the same entry minus its
		/// spaces, then lowercases the whole result; a listed suffix "a b" in "Xa b" gives "xab".
		/// </summary>
		public string CondenseSuffix(string value)
		{
			string result = value;
			// Both queries are lazy and filter against the unchanged value, so each
			// Count()/ElementAt re-evaluates them in the same order and index i pairs a suffix
			// with its own condensed form.
			var suffixes = CONDENSING_SUFFIXES.Where(item => value.Contains(item));
			var condensedSuffixes = suffixes.Select(item => item.Replace(" ", string.Empty));

			if (suffixes.Count() > 0)
			{
				for (int iSuffixes = 0; iSuffixes < suffixes.Count(); iSuffixes++)
				{
					var suffix = suffixes.ElementAt(iSuffixes);
					var condensedSuffix = condensedSuffixes.ElementAt(iSuffixes);

					while (result.Contains(suffix))
					{
						result = result.Replace(suffix, condensedSuffix);
					}
				}
			}
			// Matching above is case-sensitive; only the returned string is lowercased.
			return result.ToLower();
		}

		/// <summary>
		/// Drains mStyleProperties into text nodes: keys that appear in the first column of
		/// mcStyleMappingTable contribute their raw value, and all other keys become a "\tkey :
		/// value;\n" line, e.g. "\tcolor : red;\n".
		/// </summary>
		public XPathNodeIterator PopStyleProperties()
		{
			XElement wrapper = new XElement("div");

			foreach (KeyValuePair<string, string> kvp in mStyleProperties)
			{
				if (mcStyleMappingTable.Where(item => item[0].Equals(kvp.Key)).Select(item => item[0]).Count() > 0)
				{
					wrapper.Add(new XText(kvp.Value));
				}
				else
				{
					wrapper.Add(new XText(string.Format("\t{0} : {1};\n", kvp.Key, kvp.Value)));
				}
				// The empty p elements are not matched by the "text()" iterator below, so the
				// caller receives only the text entries.
				wrapper.Add(new XElement("p"));
			}
			// Clearing the dictionary means each call returns only the properties added since the
			// previous pop.
			mStyleProperties.Clear();

			return CreateIterator(wrapper, "text()");
		}

		/// <summary>
		/// Stores "hcs:hcid" under the topic ID; an empty or null hcs leaves any earlier entry in
		/// place. The result is true in every case.
		/// </summary>
		public bool ProcessHelpContextString(string tid, string hcs, string hcid)
		{
			if (!string.IsNullOrEmpty(hcs))
			{
				mHelpContextStrings[tid] = string.Format("{0}:{1}", hcs, hcid);
			}
			return true;
		}

		/// <summary>
		/// "href" follows the Hyperlink object with ID idto to its first relation target, then
		/// falls back to its first web jump URL, then to a link to the source topic itself; "fref"
		/// treats idto as an output ID directly. Any other type, or any exception, yields an empty
		/// string.
		/// </summary>
		public string Resolve(string type, string idfrom, string idto)
		{
			try
			{
				switch (type)
				{
					case "href":
						{
							string[] hrefidto = Values(mAuthorItDoc, string.Format("/ait:AuthorIT/ait:Objects/ait:Hyperlink[ait:Object[ait:ID = '{0}']]/ait:HyperLinksTargets/ait:Relation/ait:ID", idto), "ait");
							if (hrefidto != null && hrefidto.Length > 0 && !string.IsNullOrEmpty(hrefidto.First()) && mOutputPaths.ContainsKey(hrefidto.First()))
							{
								return RelativePath(idfrom, hrefidto.First());
							}

							string[] webJumpTargets = Values(mAuthorItDoc, string.Format("/ait:AuthorIT/ait:Objects/ait:Hyperlink[ait:Object[ait:ID = '{0}']]/ait:WebJumpURLs/ait:WebJumpURL/ait:Target", idto), "ait");
							if (webJumpTargets != null && webJumpTargets.Length > 0)
							{
								return webJumpTargets.First();
							}

							// Indexing mOutputPaths[idfrom] throws when idfrom has no output path;
							// the catch below then turns that into an empty result.
							Log(LogLevel.Info, "Could not find resource {0}, resolving to {1}.", idto, mOutputPaths[idfrom]);
							return RelativePath(idfrom, idfrom);
						}
					case "fref":
						if (mOutputPaths.ContainsKey(idto))
						{
							return RelativePath(idfrom, idto);
						}
						else
						{
							Log(LogLevel.Info, "Could not find resource '{0}', resolving to {1}.", idto, mOutputPaths[idfrom]);
							return RelativePath(idfrom, idfrom);
						}
				}
			}
			catch (Exception e)
			{
				Log(e);
			}
			return string.Empty;
		}

		/// <summary>
		/// For each name that ScrapeVariables returns, "&lt;name&gt;" is rewritten as
		/// "[%=Variables.name%]", so "&lt;Product&gt; Guide" becomes "[%=Variables.Product%]
		/// Guide".
		/// </summary>
		public string WrapTOCVariables(string tocTitle)
		{
			var result = tocTitle;
			foreach (var variable in ScrapeVariables(tocTitle))
			{
				result = result.Replace(string.Format("<{0}>", variable), string.Format("[%=Variables.{0}%]", variable));
			}
			return result;
		}

		/// <summary>
		/// Only text nodes from the input are carried over. Text containing variables is rewritten
		/// to MadCap:variable markup and reparsed as XML; other text is copied as a plain text
		/// node.
		/// </summary>
		public XPathNodeIterator WrapVariables(XPathNodeIterator xpni)
		{
			XElement doc = new XElement("div");

			while (xpni.MoveNext())
			{
				if (xpni.Current.NodeType == XPathNodeType.Text)
				{
					string originalText = xpni.Current.Value;
					string convertedText = originalText;

					string[] variables = ScrapeVariables(originalText);

					foreach (var variable in variables)
					{
						// Records the normalized name and every related name from
						// AllApplicableVariables.
						mApplicableVariables.Add(NormalizeVariableName(variable));
						mApplicableVariables.AddRange(AllApplicableVariables(variable));

						convertedText = Regex.Replace(convertedText, string.Format("<{0}>", variable), string.Format("<MadCap:variable  xmlns:MadCap=\"{0}\" name=\"Variables.{1}\"/>", MadCapURI, NormalizeVariableName(variable)), RegexOptions.IgnoreCase);
					}

					Regex rxVariable = new Regex(@"(?<Variable>\<MadCap:variable  "
						 + @"xmlns:MadCap=""http:\/\/www.madcapsoftware.com\/Schemas\/MadCap\.xsd"" name=""Variables\.(?<VariableName>[\w]+)""\/>)");

					MatchCollection mcVariables = rxVariable.Matches(convertedText);

					HashSet<string> variableTexts = new HashSet<string>();

					foreach (Match match in mcVariables)
					{
						string variableText = match.Groups["Variable"].Value;
						if (!string.IsNullOrEmpty(variableText))
						{
							variableTexts.Add(variableText);
						}
					}

					string[] splitText = convertedText.Split(variableTexts.ToArray(), StringSplitOptions.RemoveEmptyEntries);

					if (variables.Length > 0)
					{
						XmlParserContext context = new XmlParserContext(null, Resolver, null, XmlSpace.None);
						// The parser context uses Resolver, so namespace prefixes in the fragment
						// resolve while the wrapped text is parsed.
						XmlTextReader reader = new XmlTextReader(string.Format("<div>{0}</div>", convertedText), XmlNodeType.Element, context);

						try
						{
							XElement textNode = XElement.Load(reader);
							// The first descendant is always a direct child of the wrapper, and
							// removing it takes its subtree with it, so each pass moves one
							// top-level node into doc in document order.
							while (textNode.DescendantNodes().Count() > 0)
							{
								XNode temp = textNode.DescendantNodes().First();
								temp.Remove();
								doc.Add(temp);
							}
						}
						catch (XmlException ex)
						{
							// If the rewritten text is not well-formed XML, for example when it
							// contains a bare "<" or "&", the whole text node is logged and left
							// out of the output.
							Log(ex);
						}
					}
					else
					{
						doc.Add(new XText(convertedText));
					}
				}
			}

			// Binds the MadCap prefix so the caller can see the injected variable elements among
			// the returned children.
			return CreateIterator(doc, "child::text() | child::node()", new string[][]{
				new string[] {"MadCap", MadCapURI}
			});
		}

		/// <summary>
		/// Records the name once and returns it unchanged.
		/// </summary>
		public string ApplyVariable(string variable)
		{
			if (!mApplicableVariables.Contains(variable))
				mApplicableVariables.Add(variable);

			return variable;
		}

		/// <summary>
		/// Replaces each "&lt;name&gt;" with the first permutation that LookupVariablePermutations
		/// finds under /ait:AuthorIT/ait:Variables; a fresh iterator is created for every name.
		/// </summary>
		public string InjectFirstVariablePermutation(string text)
		{
			string result = text;
			foreach (var element in ScrapeVariables(text))
			{
				XPathNodeIterator variablesNode = CreateIterator("/ait:AuthorIT/ait:Variables");
				variablesNode.MoveNext();
				string[] replacement = LookupVariablePermutations(element, variablesNode);
				result = result.Replace(string.Format("<{0}>", element), replacement[0]);
			}
			return result;
		}

		/// <summary>
		/// Returns false for an empty iterator. Otherwise it inspects the parent of the first node
		/// and returns true when every child node of that parent has an empty string value or there
		/// are none.
		/// </summary>
		public bool IsSnippetBlock(XPathNodeIterator current)
		{
			if (current.Count == 0)
			{
				return false;
			}
			current.MoveNext();

			// Moves the current navigator itself, so the OuterXml read below is the parent
			// element's markup.
			current.Current.MoveToParent();
			bool emptyMarkersAreEmpty = true;
			int emptyMarkerCount = 0;

			if (current.Count > 0)
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(current.Current.OuterXml);

				string[] emptyMarkers = Values(doc, "node()", "ait");
				foreach (string emptyMarker in emptyMarkers)
				{
					emptyMarkersAreEmpty &= string.IsNullOrEmpty(emptyMarker);
				}
				emptyMarkerCount = emptyMarkers.Length;
			}

			return emptyMarkersAreEmpty || emptyMarkerCount == 0;
		}

		/// <summary>
		/// Takes the part before the first comma, parses it as an integer and formats it as "#"
		/// plus at least six uppercase hex digits: "255,0" gives "#0000FF". Larger values give more
		/// digits.
		/// </summary>
		public string HexNumber(string numDec)
		{
			// Empty or all-comma input leaves no parts, so First() throws here, outside the try.
			string result = numDec.Split(new string[] {","}, StringSplitOptions.RemoveEmptyEntries).First();

			try
			{
				int number = int.Parse(result);
				result = string.Format("#{0}", number.ToString("X6"));
			}
			catch (Exception e)
			{
				// On a parse failure the error is logged and the first part is returned unchanged.
				Log(e);
			}
			return result;
		}

		/// <summary>
		/// True when the current thread has no buffer entry or its entry was set to null by
		/// PopListNodes.
		/// </summary>
		public bool IsListStackEmpty()
		{
			return !(mCurrentList.ContainsKey(Thread.CurrentThread.ManagedThreadId) && mCurrentList[Thread.CurrentThread.ManagedThreadId] != null);
		}

		/// <summary>
		/// Advances to the first node, which must serialize as an ait:p element with an id. Returns
		/// true when no list is buffered for this thread or that paragraph's style passes IsList.
		/// </summary>
		public bool IsListEmptyOrSameType(XPathNodeIterator xpni)
		{
			xpni.MoveNext();

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xpni.Current.OuterXml);
			string[] styleId = Values(doc, "ait:p/attribute::id", "ait");

			return IsListStackEmpty() || IsList(styleId.First());
		}

		/// <summary>
		/// Scans forward to the first p that decides the outcome; other node names are skipped.
		/// </summary>
		public bool IsNextListContinue(XPathNodeIterator xpni)
		{
			while (xpni.MoveNext())
			{
                XmlDocument doc;
                switch (xpni.Current.Name)
				{
					case "p":
						doc = new XmlDocument();
						doc.LoadXml(xpni.Current.OuterXml);

						string[] styleId = Values(doc, "ait:p/attribute::id", "ait");

						string styleName = string.Empty;
						int styleDefinedLevel = GetStyleListLevel(styleId.First());
						int styleNumbering = GetStyleListNumbering(styleId.First());

						// A paragraph whose style reports level 0 and numbering 0 or 1 ends the
						// scan with false.
						if (styleDefinedLevel == 0 && styleNumbering <= 1)
						{
							return false;
						}

						if (mCurrentList.ContainsKey(Thread.CurrentThread.ManagedThreadId) && mCurrentList[Thread.CurrentThread.ManagedThreadId] != null)
						{
							// Walks the buffered items from last to first, so styleName ends up as
							// the id of the earliest list style in the buffer.
							foreach (var node in mCurrentList[Thread.CurrentThread.ManagedThreadId].Elements().Reverse())
							{
								string attribValue = node.Attribute("id").Value;
								if (IsList(attribValue))
								{
									styleName = attribValue;
								}
							}
						}

						// A matching list style continues the buffered list when it uses Skip
						// numbering or shares the numbering type of the earliest buffered list
						// style.
						if (IsList(styleId.First()))
						{
							var listInfo = GetListItemInfo(styleId.First());
							var previousListInfo = styleName != string.Empty ? GetListItemInfo(styleName) : null;

							if (listInfo.NumberingType == AuthorItConverterForm.NumberingTypes.Skip || (previousListInfo != null && previousListInfo.NumberingType == listInfo.NumberingType))
							{
								return true;
							}
							else
							{
								return false;
							}
						}
						// Only leaves the switch, so a non-list paragraph lets the scan move on to
						// the next node.
						break;
				}
			}
			return false;
		}
		/// <summary>
		/// A style counts as a list only if it exists, has a non-empty Bullet other than "-1", and
		/// has a Description starting with "List" or "Table List", or with "Note Line" when its
		/// outline level is above 0. Because DefinedLevel defaults to 1, a "Note Line" style
		/// without an OutlineLevel still qualifies.
		/// </summary>
		public bool IsList(string id)
		{
			var styles = mAuthorItDoc.SelectNodes(string.Format("/ait:AuthorIT/ait:Objects/ait:Style[ait:Object[ait:ID = '{0}']]", id), Resolver);
			if (styles.Count > 0)
			{
				var bullet = Values(styles.Item(0), "ait:Bullet", "ait");
				var description = Values(styles.Item(0), "ait:Object/ait:Description", "ait");

				if (bullet == null || bullet.Length <= 0 || string.IsNullOrEmpty(bullet.First()))
				{
					return false;
				}

				if (description == null || description.Length <= 0 || string.IsNullOrEmpty(description.First()))
				{
					return false;
				}

				var info = GetListItemInfo(id);

				if (bullet.First().Equals("-1"))
				{
					return false;
				}

				if (!(description.First().StartsWith("List") || description.First().StartsWith("Table List") || (description.First().StartsWith("Note Line") && info.DefinedLevel > 0)))
				{
					return false;
				}

				return true;
			}

			return false;
		}

		public string GetListType(XPathNodeIterator xpni)
		{
			string result = "ul";
			XmlDocument doc = new XmlDocument();

			// Advances only if the iterator has not been positioned yet, so it also works after
			// another helper has moved it.
			if (xpni.CurrentPosition == 0)
			{
				xpni.MoveNext();
			}

			doc.LoadXml(xpni.Current.OuterXml);
			// The ID comes from either a paragraph's id attribute or a Style object's ID; if no
			// style matches, the result stays "ul".
			string[] styleIds = Values(doc, "ait:p/attribute::id | ait:Style/ait:Object/ait:ID", "ait");

			var styles = mAuthorItDoc.SelectNodes(string.Format("/ait:AuthorIT/ait:Objects/ait:Style[ait:Object[ait:ID = '{0}']]", styleIds.First()), Resolver);
			if (styles.Count > 0)
			{
				result = GetListType(styles.Item(0));
			}

			return result;
		}

		/// <summary>
		/// Numbering "1" or "3" gives "ul"; any other value, including empty, gives "ol".
		/// </summary>
		private string GetListType(string numbering)
		{
			string result = "ol";
			switch (numbering)
			{
				case "1":
				case "3":
					result = "ul";
					break;
				default:
					break;
			}
			return result;
		}

		private string GetListType(XmlNode styleNode)
		{
			// A style with no Numbering element gives "ul", unlike an unrecognised Numbering
			// value, which gives "ol".
			string result = "ul";

			string[] numbering = Values(styleNode, "ait:Numbering", "ait");
			if(numbering.Count() > 0)
			{
				result = GetListType(numbering.First());
			}

			return result;
		}

		/// <summary>
		/// Appends a parsed copy of the next node to this thread's buffer. The first push of a list
		/// creates the buffer element named by that node's list type. Returns an empty string.
		/// </summary>
		public string PushListNode(XPathNodeIterator xpni)
		{
			xpni.MoveNext();

			if (xpni.Current != null)
			{
				// Logs at Trace level any node whose markup contains this phrase; the result is
				// unaffected.
				if (xpni.Current.OuterXml.Contains("display in the pop-up"))
				{
					Log(LogLevel.Trace, xpni.Current.OuterXml);
				}
			}

			if (!mCurrentList.ContainsKey(Thread.CurrentThread.ManagedThreadId) || mCurrentList[Thread.CurrentThread.ManagedThreadId] == null)
			{
				mCurrentList[Thread.CurrentThread.ManagedThreadId] = new XElement(GetListType(xpni));
			}

			mCurrentList[Thread.CurrentThread.ManagedThreadId].Add(XElement.Parse(xpni.Current.OuterXml));

			return string.Empty;
		}

		/// <summary>
		/// Starts from Round bullets, Integer numbers, Bullet numbering and level 1, and overrides
		/// each value only when the style's text is in the matching valid set; an OutlineLevel of
		/// "abc" stays 1, while "0" gives 0.
		/// </summary>
		protected ListInfo GetListItemInfo(string id)
		{
			string bulletText = GetObjectProperty("ait:Style", id, "ait:Bullet");
			string numberText = GetObjectProperty("ait:Style", id, "ait:Number");
			string numberingText = GetObjectProperty("ait:Style", id, "ait:Numbering");
			string level = GetObjectProperty("ait:Style", id, "ait:OutlineLevel");

			var result = new ListInfo();
			result.BulletType = BulletTypes.Round;
			result.NumberType = NumberTypes.Integer;
			result.NumberingType = NumberingTypes.Bullet;
			result.DefinedLevel = 1;

			if (!string.IsNullOrEmpty(bulletText) && _ValidBulletTypes.Contains(bulletText))
			{
				result.BulletType = (BulletTypes)(int.Parse(bulletText));
			}

			if (!string.IsNullOrEmpty(numberText) && _ValidNumberTypes.Contains(numberText))
			{
				result.NumberType = (NumberTypes)(int.Parse(numberText));
			}

			if (!string.IsNullOrEmpty(numberingText) && _ValidNumberingTypes.Contains(numberingText))
			{
				result.NumberingType = (NumberingTypes)(int.Parse(numberingText));
			}

			if(!string.IsNullOrEmpty(level) && int.TryParse(level, out int outValue))
            {
				result.DefinedLevel = outValue;
            }

			return result;
		}

		/// <summary>
		/// Must follow at least one PushListNode on this thread, because the buffer and its first
		/// descendant are read directly. The root tag comes from the first item's Numbering ("1" or
		/// "3" gives ul).
		/// </summary>
		public XPathNodeIterator PopListNodes()
		{
			string styleId = mCurrentList[Thread.CurrentThread.ManagedThreadId].Descendants().First().Attribute("id").Value;
			string styleName = GetStyleName(styleId);
			string numbering = GetStyleValue(styleId, "Numbering");
			string listType = (numbering == "1" || numbering == "3") ? "ul" : "ol";

			XElement rootListNode = new XElement(listType);
			// The concatenated markup is built only to log it at Trace level when it contains the
			// phrase below.
			var flatListDebug = mCurrentList[Thread.CurrentThread.ManagedThreadId].Nodes().Aggregate(string.Empty, (string b, XNode node) => b = (b + node.ToString()));

			if (flatListDebug.Contains("Search results display in the pop-up."))
			{
				Log(LogLevel.Trace, flatListDebug);
			}

			foreach (XElement listItemNode in mCurrentList[Thread.CurrentThread.ManagedThreadId].Descendants())
			{
				styleName = GetStyleName(listItemNode.Attribute("id").Value);

				ListInfo info = GetListItemInfo(listItemNode.Attribute("id").Value);

				XElement li = new XElement("li");
				li.SetAttributeValue("class", styleName);

				// The children are copied into a list first, because removing them while
				// enumerating Nodes() would end the enumeration early.
				foreach (XNode nextNode in new List<XNode>(listItemNode.Nodes()))
				{
					nextNode.Remove();
					li.Add(nextNode);
				}

				// Each item picks its own ul/ol from its NumberingType, which AddListItem uses
				// when it creates nested lists.
				switch (info.NumberingType)
				{
					case NumberingTypes.Bullet:
					case NumberingTypes.None:
						listType = "ul";
						break;
					default:
						listType = "ol";
						break;
				}
				
				AddListItem(rootListNode, li, info.NumberingType, info.Level, listType, styleName);
			}

			// Resetting the buffer to null makes IsListStackEmpty true and lets the next
			// PushListNode start a new list.
			mCurrentList[Thread.CurrentThread.ManagedThreadId] = null;

			return CreateIterator(rootListNode, ".", new string[][]{
				new string[] {"ait", Resolver.LookupNamespace("ait")}
			});
		}

		/// <summary>
		/// Counts the li children whose class does not contain "continue" and adds 1; three li
		/// children, one with class "list-continue", give 3.
		/// </summary>
		public int ValueOfListItem(XElement parent)
		{
			return 1 + parent.Elements("li").Where(item => !item.Attribute("class").Value.Contains("continue")).Count();
		}

		/// <summary>
		/// Places li at the given depth below root. At depth 0, a note-styled item joins the last
		/// li as a p, and Skip items join the last li as a div. Deeper items descend one level per
		/// call.
		/// </summary>
		private void AddListItem(XElement root, XElement li, NumberingTypes type, int depth, string lt, string style)
		{
			if (depth == 0 && type != NumberingTypes.Skip)
			{
				if (style.StartsWith("note") && root.Elements("li").Count() > 0)
				{
					XElement noteWrapper = new XElement("p", li.Nodes());
					noteWrapper.SetAttributeValue("class", style);
					root.Elements("li").Last().Add(noteWrapper);
				}
				else
				{
					root.Add(li);
				}
			}
			else
			{
				if (depth == 0 && type == NumberingTypes.Skip)
				{
					if (root.Elements("li").Count() <= 0)
					{
						root.Add(new XElement("li"));
						root.Elements("li").First().SetAttributeValue("class", style);
					}
					root.Elements("li").Last().Add(new XElement("div"));

					var node = root.Elements("li").Last().Elements("div").Last();

					node.SetAttributeValue("class", style);

					// A lone tref element is added to the div as is; any other content is wrapped
					// in a p.
					if (li.Nodes().Count() == 1 && li.Nodes().First() as XElement != null && ((XElement)li.Nodes().First()).Name.LocalName == "tref")
					{
						node.Add(li.Nodes());
					}
					else
					{
						node.Add(new XElement("p", li.Nodes()));
					}
				}
			}

			string elementType = (type == NumberingTypes.Bullet || type == NumberingTypes.None) ? "ul" : "ol";

			// Example at depth 1 under an ol whose last child is li: "li" is not the element type,
			// so the else branch adds an lt list inside that li if its last child is not already
			// one, and the depth-0 call appends the item there.
			if (depth > 0 && root.Elements().Count() == 0)
			{
				root.Add(new XElement(elementType));
				AddListItem(root.Elements().First(), li, type, depth - 1, lt, style);
			}
			else if (depth > 0 && root.Elements().Count() > 0)
			{
				if (root.Elements().Last().Name.LocalName == elementType)
				{
					AddListItem(root.Elements().First(), li, type, depth - 1, lt, style);
				}
				else
				{
					// Moves all current content of root's last child into a new p appended to that
					// child, so loose text ends up as a paragraph next to any sublist.
					Action condenseUnstructuredNode = () =>
					{
						XElement div = new XElement("p");
						foreach (XNode nukeNode in new List<XNode>(root.Elements().Last().Nodes()))
						{
							nukeNode.Remove();
							div.Add(nukeNode);
						}
						root.Elements().Last().Add(div);
					};

					// A last child with no element children gets its content wrapped in a p, so
					// the Elements().Last() call below has an element to read.
					if (root.Elements().Last().Elements().Count() == 0 && root.Elements().Nodes().Count() > 0)
					{
						condenseUnstructuredNode();
					}

					if (!root.Elements().Last().Elements().Last().Name.LocalName.Equals(lt))
					{
						if (root.Elements().Last().Nodes().Where(item => item is XText).Count() > 0)
						{
							condenseUnstructuredNode();
						}

						XElement listType = new XElement(lt);

						root.Elements().Last().Add(listType);
					}
					AddListItem(root.Elements().Last().Elements().Last(), li, type, depth - 1, lt, style);
				}
			}
		}

		/// <summary>
		/// Stores the ID for the calling thread; returns true when the ID is null or empty.
		/// </summary>
		public bool SetCurrentTopicID(string id)
		{
			mCurrentTopicIDs[Thread.CurrentThread.ManagedThreadId] = id;
			return string.IsNullOrEmpty(mCurrentTopicIDs[Thread.CurrentThread.ManagedThreadId]);
		}

		public string GetCurrentTopicID()
		{

			if (mCurrentTopicIDs.ContainsKey(Thread.CurrentThread.ManagedThreadId))
			{
				return mCurrentTopicIDs[Thread.CurrentThread.ManagedThreadId];
			}

			return string.Empty;
		}

		/// <summary>
		/// Returns "0" for IDs with no output path or when loading fails. A missing file is
		/// generated first, and the lock on the stored path string serialises reads of the same
		/// image.
		/// </summary>
		public string ImageWidth(string id)
		{
			int result = 0;
			if (mOutputPaths.ContainsKey(id))
			{
				try
				{
					if(!File.Exists(mOutputPaths[id]))
					{
						AssureImageOutput(id);
					}

					lock (mOutputPaths[id])
					{
						using (Image i = Image.FromFile(mOutputPaths[id]))
						{
							result = i.Width;
						}
					}

				}
				catch (Exception e)
				{
					Log(e);
				}
			}
			return result.ToString();
		}

		/// <summary>
		/// Finds the File object whose ID matches and passes it to ProcessFile with true.
		/// </summary>
		private void AssureImageOutput(string id)
        {
			var file = CreateIterator(string.Format("/ait:AuthorIT/ait:Objects/ait:File[ait:Object/ait:ID/text() = '{0}']", id));
			file.MoveNext();
			ProcessFile(file, true);
        }

		public string ImageHeight(string id)
		{
			int result = 0;
			if (mOutputPaths.ContainsKey(id))
			{
				try
				{
					if (!File.Exists(mOutputPaths[id]))
					{
						AssureImageOutput(id);
					}

					lock (mOutputPaths[id])
					{
						using (Image i = Image.FromFile(mOutputPaths[id]))
						{
							result = i.Height;
						}
					}

				}
				catch (Exception e)
				{
					Log(e);
				}
			}
			return result.ToString();
		}

		/// <summary>
		/// True when the output path's extension maps to the "text/html" MIME type, as ".htm" and
		/// ".html" do.
		/// </summary>
		public bool IsTopic(string id)
		{
			return mOutputPaths.ContainsKey(id) && System.Web.MimeMapping.GetMimeMapping(mOutputPaths[id]).Equals("text/html");
		}

		/// <summary>
		/// Returns the first text node of the prop child of the type object with this ID, or an
		/// empty string; type and prop are inserted into the XPath as given, e.g. "ait:Style" and
		/// "ait:Bullet".
		/// </summary>
		public string GetObjectProperty(string type, string id, string prop)
		{
			var result = Values(mAuthorItDoc, string.Format("/ait:AuthorIT/ait:Objects/{0}[ait:Object[ait:ID = '{1}']]/{2}/text()", type, id, prop), "ait");
			if (result != null && result.Count() > 0)
			{
				return result.First();
			}
			return string.Empty;
		}
	}
}
