/*
 * Hosts an HTML editor inside a Chromium (CEF) browser control. The C# side builds JavaScript
 * strings, runs them in the page, and reads results back in two ways: through EvaluateJavaScript
 * callbacks, and through the "FunctionCallback" message that page scripts send for selection,
 * link, scroll, mouse-up and text-modified events. On the first document change after a load
 * starts, OnDocumentChange injects three embedded scripts plus configuration variables. It then
 * makes the body editable, replays keys typed before load and resumes modify events. Many later
 * commands call functions those scripts define, which is why they go through the isLoaded guard.
 * Keyboard shortcuts, clipboard window messages and drag-drop are intercepted and routed to the
 * editing commands. Callbacks that show dialogs or tooltips switch to the UI thread with
 * BeginInvoke.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;
using MailClient.Common.UI;
using MailClient.Common.UI.Controls.CefWebBrowserEx;
using HtmlEditorControl.Resources;
using MailClient.HtmlConversion;
using MailClient.HtmlOperations;
using MailClient.Utils.Text;
using System;
using MailClient.Utils;
using WinApi;
using System.Threading;

namespace HtmlEditorControl
{
	/// <summary>
	/// Editor control built on the CEF browser wrapper; the WebBrowser property returns the
	/// instance itself, so calls through it and direct base calls reach the same browser.
	/// </summary>
	public class HtmlEditorBrowser : CefWebBrowserEx
	{
		/// <summary>
		/// Callback shapes for the asynchronous getters below; each is invoked once, when the page
		/// script's result comes back.
		/// </summary>
		public delegate void ImageAttributesCallback(HtmlImageProperty imageProp);
		public delegate void SelectionAttributesCallback(HtmlSelectionProperty font);
		public delegate void FontColorCallback(Color textClr, Color backClr);
		public delegate void FontAttributesCallback(HtmlFontProperty font);
		public delegate void StringDelegate(string word);

		/// <summary>
		/// Bounding boxes for the named image sizes. They are used to classify an existing image in
		/// GetImageAttributes, to scale inserted images in CreateInsertImageHtml and to resize the
		/// selected image in SetImageSize. The classification loops take the first entry that
		/// matches, in enumeration order.
		/// </summary>
		private Dictionary<ImageSize, Size> imageSizes = new Dictionary<ImageSize, Size>()
		{
			{ImageSize.Large,  new Size(1024, 768)},
			{ImageSize.Medium, new Size(640, 480)},
			{ImageSize.Small,  new Size(300, 200)}
		};

		/// <summary>
		/// Shows the hovered link's target plus a follow hint; hidden again on link mouse-leave and
		/// on page scroll.
		/// </summary>
		private ToolTip toolTipLink;

		private bool showLinkToolTip = true;
		private bool formatPainting;
		private bool autoDetectURL = true;
		private bool capitalizeFirstLetter;
		private bool readOnly;
		/// <summary>
		/// Mirrors the page variable allowModify. It is false while modify events are suspended and
		/// is copied into the init script so the page starts in the same state.
		/// </summary>
		private bool allowModifyEvent;
		/// <summary>
		/// False from the start of a main-frame load until the next non-Completed document change
		/// has injected the scripts; it gates pre-load key buffering and selects the init branch in
		/// OnDocumentChange.
		/// </summary>
		private bool loaded;
		/// <summary>
		/// Characters typed before the page finished initialising; inserted at the caret once
		/// initialisation runs, then dropped.
		/// </summary>
		private StringBuilder beforeLoadTextBuilder;
		/// <summary>
		/// Nesting depth of SuspendModifyEvents calls; only the 0-to-1 and 1-to-0 transitions touch
		/// the page flag.
		/// </summary>
		private int suspendModifyCounter;
		/// <summary>
		/// Set in ProcessCmdKey when a shift-modifier chord is held with no other key; the
		/// direction change is applied on the following key-up and both flags are then cleared.
		/// </summary>
		private bool formatLtr;
		private bool formatRtl;

		private bool shortcutsEnabled = true;
		
		private ImageSize defaultImageInsertSize;

		/// <summary>
		/// Snapshot taken by PaintFormat and applied to the selection on the next mouse-up, after
		/// which it is cleared.
		/// </summary>
		private TextFormatInfo paintFormatInfo;

		/// <summary>
		/// The single modeless symbol picker; it stays non-null while the window is open so
		/// repeated requests restore it instead of opening another.
		/// </summary>
		private FormInsertSymbol insertSymbolForm;

		/// <summary>
		/// Id of a style element used by the page scripts for selection styling; handed to them at
		/// init and registered for cleanup.
		/// </summary>
		public readonly string TransparentSelectionStyleName = "transparentSelection";

		/// <summary>
		/// Id under which tableStyle is inserted into the page; also passed to the scripts and
		/// registered for cleanup.
		/// </summary>
		public readonly string TableDesignStyleName = "tableDesignStyle";

		/// <summary>
		/// Editor-only CSS: it styles the table resize bars and outlines borderless tables with
		/// dashed lines so they stay visible while editing.
		/// </summary>
		private string tableStyle = "\r\n\r\n\t\t\t.resize_bar_dragging { background-color: #83A9EA; opacity: 0.8}\r\n\t\t\t.table_resize_bar { -webkit-user-select: none; }\r\n\t\t\ttable[border=\"0\"], table[border=\"0\"] td { border: 1px dashed lightgray }\r\n\t\t\ttable[border=\"0\"][cellspacing=\"0\"] { border-collapse : collapse }";

		/// <summary>
		/// Class of the table resize bars and id of the placeholder span used while dragging; both
		/// names are shared with the page scripts and with the cleanup lists.
		/// </summary>
		private const string tableResizeBarsClassName = "table_resize_bar", dragDropSelectionId = "dragDropSelection";

		#region Properties

		public CefWebBrowserEx WebBrowser
		{
			get { return this; }
		}

		[DefaultValue(true)]
		public bool ShowLinkToolTip
		{
			get { return showLinkToolTip; }
			set { showLinkToolTip = value; }
		}

		[DefaultValue(false)]
		public bool CapitalizeFirstLetter
		{
			get { return capitalizeFirstLetter; }
			set
			{
				capitalizeFirstLetter = value;

				// Before the browser exists there is nothing to push to; OnDocumentChange applies
				// the current value through refreshKeyPressEvents when the page initialises.
				if (Browser != null)
					refreshKeyPressEvents();
			}
		}

		[DefaultValue(true)]
		public bool AutoDetectURL
		{
			get { return autoDetectURL; }
			set
			{
				// Pushes to the page only on an actual change, and only once the browser exists.
				if (autoDetectURL != value)
				{
					autoDetectURL = value;

					if (Browser != null)
						refreshKeyPressEvents();
				}
			}
		}

		[DefaultValue(false)]
		public bool ReadOnly
		{
			get { return readOnly; }
			set
			{
				// Stored first so the value also applies when the browser is created later, in
				// OnBrowserAfterCreated.
				readOnly = value;

				if (Browser != null)
					refreshContentEditable();
			}
		}

		[DefaultValue(true)]
		public bool ShortcutsEnabled
		{
			get { return shortcutsEnabled; }
			set { shortcutsEnabled = value; }
		}

		/// <summary>
		/// Controls Ctrl+B/I/U and the link and image shortcuts. When false, pasting through
		/// PasteInternal always goes through PastePlain.
		/// </summary>
		[DefaultValue(true)]
		public bool ShortcutsFormattingEnabled { get; set; } = true;

		[DefaultValue(ImageSize.Small)]
		public ImageSize DefaultImageInsertSize
		{
			get { return defaultImageInsertSize; }
			set { defaultImageInsertSize = value; }
		}

		[DefaultValue(false)]
		public bool InsertImagesAsBase64Encoded { get; set; } = false;

		#endregion

		#region Events

		/// <summary>
		/// Raised first on Paste; handlers set Mode on the args to choose between cancelling,
		/// inserting the args' own HTML, or a clipboard-based paste.
		/// </summary>
		public event EventHandler<PasteNeededEventArgs> PasteNeeded;
		/// <summary>
		/// Gives handlers a chance to rewrite PasteHtml before it is inserted.
		/// </summary>
		public event EventHandler<PasteEventArgs> BeforePaste;

		/// <summary>
		/// Raised on the UI thread after the page reports a "textModified" callback; not raised
		/// while modify events are suspended on the page side.
		/// </summary>
		public event EventHandler Modified;

		public event EventHandler SelectionChanged;

		public event EventHandler PaintFormatCancelled;

		public event EventHandler TextFormatChanged;
		protected virtual void OnTextFormatChanged(EventArgs e)
		{
			TextFormatChanged?.Invoke(this, e);
		}

		public event EventHandler<LinkUrlNeededEventArgs> LinkUrlNeeded;
		protected virtual void OnLinkUrlNeeded(LinkUrlNeededEventArgs e)
		{
			LinkUrlNeeded?.Invoke(this, e);
		}

		#endregion

		#region Construction, Dispose

		/// <summary>
		/// Constructor: it hooks the page callback channel, registers the editor's own markup for
		/// cleanup and subscribes to load starts, which suspend modify events until the page is
		/// initialised.
		/// </summary>
		public HtmlEditorBrowser()
		{
			toolTipLink = new ToolTip();

			// Every page-to-host notification arrives under this message name and is dispatched by
			// function name in webBrowser_JsFunctionCallback.
			AddMessageReceiveDelegate("FunctionCallback", new MessageDelegateWithFrame(webBrowser_JsFunctionCallback));

			AllowDrop = true;

			// The drag placeholder id, the two style ids and the resize bar class are added to the
			// base class's custom cleanup lists.
			CustomCleanupIds.Add(dragDropSelectionId);
			CustomCleanupCssIds.Add(TransparentSelectionStyleName);
			CustomCleanupCssIds.Add(TableDesignStyleName);
			CustomCleanupClassNames.Add(tableResizeBarsClassName);

			WebBrowser.LoadStarted += WebBrowser_LoadStarted;
		}

		/// <summary>
		/// Supplies the editor-specific CEF client instead of the base one.
		/// </summary>
		protected override CefWebClient CreateWebClient()
		{
			return new HtmlEditorCefClient(this);
		}

		/// <summary>
		/// Applies the ReadOnly value as soon as a browser exists, since the setter skipped the
		/// push while Browser was null.
		/// </summary>
		protected override void OnBrowserAfterCreated(CefBrowser browser)
		{
			base.OnBrowserAfterCreated(browser);

			refreshContentEditable();
		}

		/// <summary>
		/// Registers the page functions whose calls are forwarded to the host. The link entries
		/// also request innerHTML and innerText; the handler reads the link rectangle at argument
		/// index 3 and the href at index 4.
		/// </summary>
		private void assignJSCallbacks()
		{
			RegisterFunctionCallback("selectionChange");

			RegisterFunctionCallback("textModified");

			RegisterFunctionCallback("linkMouseEnter", "innerHTML", "innerText");
			RegisterFunctionCallback("linkMouseLeave");
			RegisterFunctionCallback("linkClick", "innerHTML", "innerText");

			RegisterFunctionCallback("windowScroll");

			RegisterFunctionCallback("mouseUp");
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				toolTipLink.Dispose();
			}

			base.Dispose(disposing);
		}

		#endregion

		#region Helper functions

		/// <summary>
		/// Normalises every line break to CRLF. The first Replace must come first so an existing
		/// CRLF is not doubled: "a\rb\nc\r\n" becomes "a\rb\nc\n", then "a\nb\nc\n", then
		/// "a\r\nb\r\nc\r\n".
		/// </summary>
		private static string unifyNewLines(string str)
		{
			if (string.IsNullOrEmpty(str))
				return str;

			return str.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
		}

		/// <summary>
		/// HTML-escapes plain text and then applies the base helper for runs of spaces; used to
		/// turn clipboard text into insertable HTML.
		/// </summary>
		public static string HtmlEscapePlain(string str)
		{
			return CefWebBrowserEx.ReplaceMultipleSpaces(HtmlConversion.HtmlEscape(str));
		}

		/// <summary>
		/// True for an SVG data URI or a path ending in ".svg", both compared case-insensitively;
		/// for example "photo.SVG" and "data:image/svg+xml;base64,..." both match.
		/// </summary>
		public static bool IsSvgImage(string path)
		{
			return
				path.StartsWith("data:image/svg", StringComparison.OrdinalIgnoreCase) ||
				Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase);
		}

		#endregion

		#region Execute

		/// <summary>
		/// Resets the caret. On Mac, when keyboard focus is inside this control, the selection is
		/// collapsed to the start of the body so a caret remains. In every other case the selection
		/// is simply removed.
		/// </summary>
		public void SetCaretOnStart()
		{
			string rangeCollapsingScript = this.IsRunningOnMac() && Contains(FromChildHandle(Win32.GetFocus())) ?
				 //on mac, if focus is in this control then collapse the range only.
				 @"if (document.body)
				{
					var range = document.createRange(); 
					var selection = document.getSelection();
					range.setStart(document.body, 0);
					range.setEnd(document.body, 0); 
					selection.removeAllRanges(); 
					selection.addRange(range);
				}" : //not on mac or editor doesn't have focus

				"window.getSelection().removeAllRanges();";

			ExecuteJavaScript(rangeCollapsingScript);
		}

		/// <summary>
		/// Reports the tag name of the element containing the start of the current selection, or an
		/// empty string when there is no range.
		/// </summary>
		public void GetPasteContext(HtmlCallback callback)
		{
			const string scriptSource =
				@"var selection = document.getSelection(); if (selection.rangeCount > 0 && selection.getRangeAt(0).startContainer.parentNode) selection.getRangeAt(0).startContainer.parentNode.tagName; else """";";

			EvaluateJavaScript(scriptSource,
				message =>
				{
					using (var args = message.Arguments)
					{
						callback(args.GetString(0));
					}
				});
		}

		/// <summary>
		/// Collects the selection's font state in one script. The script returns an array that the
		/// callback reads by index: 0 name, 1 HTML size, 2–4 bold/italic/underline, 5 computed
		/// font-size, 6 alignment, 7 image selected, 8 strikethrough, 9 subscript, 10 superscript,
		/// 11 LTR, 12 RTL. The toggles combine queryCommandState with the parity of the page's
		/// countCommands. With the state true, an even count reports true; with the state false, an
		/// odd count reports true.
		/// </summary>
		public void GetFontAttributes(FontAttributesCallback callback)
		{
			const string javaScript =
				@"
				var arr = new Array();

				var selection = document.getSelection();
				var focusNode = selection.focusNode;
				var anchorNode = selection.anchorNode;

				var node = focusNode;
				if (node && node.nodeType != Node.ELEMENT_NODE)	// take the parent element if this is text node
					node = node.parentNode;


				var boldCommands = typeof(countCommands) != 'undefined' ? countCommands('bold') : 0;
				var italicCommands = typeof(countCommands) != 'undefined' ? countCommands('italic') : 0;
				var underlineCommands = typeof(countCommands) != 'undefined' ? countCommands('underline') : 0;
				var strikethroughCommands = typeof(countCommands) != 'undefined' ? countCommands('strikethrough') : 0;

				var fontName = document.queryCommandValue('fontName');

				if (typeof(trim) !== 'undefined')
					arr.push(trim(fontName, '""'));
				else
					arr.push(fontName);
				arr.push(document.queryCommandValue('fontsize'));
				arr.push(document.queryCommandState('bold') ? boldCommands % 2 == 0 : boldCommands % 2 == 1);
				arr.push(document.queryCommandState('italic') ? italicCommands % 2 == 0 : italicCommands % 2 == 1);
				arr.push(document.queryCommandState('underline') ? underlineCommands % 2 == 0 : underlineCommands % 2 == 1);
				arr.push(node != null ? window.getComputedStyle(node).getPropertyValue('font-size') : null);
				arr.push(typeof(getAlignment) != 'undefined' ? getAlignment() : '');
				arr.push(typeof(getImage) != 'undefined' ? getImage() != null : false);
				arr.push(document.queryCommandState('strikethrough') ? strikethroughCommands % 2 == 0 : strikethroughCommands % 2 == 1);
				arr.push(document.queryCommandState('subscript'));
				arr.push(document.queryCommandState('superscript'));
				arr.push(typeof(isLtr) != 'undefined' ? isLtr() : '');
				arr.push(typeof(isRtl) != 'undefined' ? isRtl() : '');

				// return
				arr;";

			EvaluateJavaScript(javaScript,
				message =>
				{
					using (var args = message.Arguments)
					{
						using (var arr = args.GetList(0))
						{
							// When an image is selected, every text-style toggle is reported as
							// off regardless of what the page returned.
							var imageSelected = arr.GetBool(7);

							var name = arr.GetString(0) ?? string.Empty;

							var size = arr.GetString(1) ?? string.Empty;

							bool bold = !imageSelected && arr.GetBool(2);
							bool italic = !imageSelected && arr.GetBool(3);
							bool underline = !imageSelected && arr.GetBool(4);

							var emSize = arr.GetString(5) ?? string.Empty;


							GraphicsUnit unit = GraphicsUnit.Point;
							bool strikeout = !imageSelected && arr.GetBool(8);
							bool subscript = !imageSelected && arr.GetBool(9);
							bool superscript = !imageSelected && arr.GetBool(10);

							float emSizeNum = 0;

							// Parses the computed CSS size. "13.5px" gives 13.5 in Pixel units and
							// "10pt" gives 10 in Point units. Any other unit, or a parse failure,
							// leaves 0 with Point.
							if (!string.IsNullOrEmpty(emSize))
							{
								if (emSize.EndsWith("px", StringComparison.InvariantCultureIgnoreCase))
								{
									emSize = emSize.Substring(0, emSize.Length - 2).Trim();
									float.TryParse(emSize, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out emSizeNum);
									unit = GraphicsUnit.Pixel;
								}
								else if (emSize.EndsWith("pt", StringComparison.InvariantCultureIgnoreCase))
								{
									emSize = emSize.Substring(0, emSize.Length - 2).Trim();
									float.TryParse(emSize, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out emSizeNum);
									unit = GraphicsUnit.Point;
								}
							}


							int sizeNum;
							// A size the page did not report as an integer leaves 0, which is then
							// cast to HtmlFontSize.
							int.TryParse(size, out sizeNum);


							HtmlTextAlignment alignment;
							bool rtl;

							// Strips a leading single-quoted family list entry: "'My Font', serif"
							// becomes "My Font". A name starting with "''" keeps its original text
							// because the closing quote index must be above 1.
							if (name.Length > 0 && name[0] == '\'')
							{
								int index = name.IndexOf('\'', 1);
								if (index > 1)
								{
									name = name.Substring(1, index - 1);
								}
							}

							// Left is the fallback for "justifyLeft", an empty string and any
							// unrecognised value.
							alignment = HtmlTextAlignment.Left;
							switch (arr.GetString(6))
							{
								case "justifyRight":
									alignment = HtmlTextAlignment.Right;
									break;
								case "justifyCenter":
									alignment = HtmlTextAlignment.Center;
									break;
								case "justifyFull":
									alignment = HtmlTextAlignment.Justify;
									break;
							}

							// If the page reports both directions, LTR takes precedence; neither
							// gives Unspecified.
							bool hasLTR = arr.GetBool(11);
							rtl = arr.GetBool(12);
							var direction = HtmlTextDirection.Unspecified;
							if (hasLTR)
							{
								direction = HtmlTextDirection.LeftToRight;
							}
							else if (rtl)
							{
								direction = HtmlTextDirection.RightToLeft;
							}


							callback(new HtmlFontProperty(name, (HtmlFontSize)sizeNum, bold, italic, underline, strikeout, subscript, superscript, emSizeNum, unit, alignment, direction));
						}
					}
				});
		}

		/// <summary>
		/// Method gets info about color of font and background of the element which contains selected text.
		/// </summary>
		/// <param name="callback"></param>
		public void GetFontColor(FontColorCallback callback)
		{
			// Runs two scripts whose results arrive as arguments 0 and 1. The foreground comes
			// from queryCommandValue. The background is found by walking up from the focus node's
			// parent through bgColor, backColor, backgroundColor and style.backgroundColor,
			// stopping at the first element that has one or at the body.
			EvaluateJavaScript(new string[]
				{
					@"document.queryCommandValue('ForeColor')",

					@"
					var selection = document.getSelection();
					var node = selection ? selection.focusNode : null; 
					if (node)
						node = node.parentNode;
					var ret = '';
					if (node && node.nodeType == Node.ELEMENT_NODE)
					{
						do {
								if (node.bgColor)
									ret = node.bgColor;
								if (node.backColor)
									ret = node.backColor;
								if (node.backgroundColor)
									ret = node.backgroundColor;
								if (node.style.backgroundColor)
									ret = node.style.backgroundColor;

								if (ret)
									break;

								node = node.parentElement;
							} while (node && node != document.body);
					}
					ret;"
				},
				message =>
				{
					using (var args = message.Arguments)
					{
						Color foreColor = GetColorFromString(args.GetString(0));
						// toolbox edit control will display blank if color is empty.
						if (foreColor.IsEmpty) foreColor = Color.Black;

						// The background is passed through as parsed; unlike the foreground it
						// gets no substitute when empty.
						Color backColor = GetColorFromString(args.GetString(1));

						callback(foreColor, backColor);
					}
				});
		}

		/// <summary>
		/// Finds the word under a page point, using caretRangeFromPoint in page coordinates. With
		/// preserveSelectionAtPoint set, a point inside a non-empty current selection leaves that
		/// selection untouched. Otherwise moveCaret puts the caret at the point and selectWord
		/// selects the expanded word. The callback receives the trimmed word, or null when the
		/// point is not over a text node.
		/// </summary>
		public void GetWordAt(Point p, bool moveCaret, bool selectWord, bool preserveSelectionAtPoint, StringDelegate callback)
		{
			string javaScript =
				@"
			var word = null;
			var selection = document.getSelection();
			var range = document.caretRangeFromPoint(" + p.X.ToJS() + ", " + p.Y.ToJS() + @");

			var exists = false;
			if (" + preserveSelectionAtPoint.ToJS() + @" && selection.rangeCount > 0) {
				var current = selection.getRangeAt(0);
				var beg = range.compareBoundaryPoints(Range.START_TO_START, current);
				var end = range.compareBoundaryPoints(Range.END_TO_END, current);
				var len = current.compareBoundaryPoints(Range.START_TO_END, current);
				exists = (beg >= 0) && (end <= 0) && (len != 0);
			}

			if (range.startContainer.nodeType === Node.TEXT_NODE) {
				if (" + moveCaret.ToJS() + @" && !exists) {
					selection.removeAllRanges();
					selection.addRange(range.cloneRange());
				}
				range.expand('word');
				word = range.toString().trim();
				if (" + selectWord.ToJS() + @" && !exists) {
					var selection = document.getSelection();
					selection.removeAllRanges();
					selection.addRange(range);
				}
			}
			word;
			";


			EvaluateJavaScript(javaScript,
				message =>
				{
					using (var args = message.Arguments)
					{
						callback(args.GetString(0));
					}
				});
		}

		/// <summary>
		/// Fetches three values in one evaluation, returned as arguments 0–2: whether the caret is
		/// in a table, the word around the caret, and the caret's offset inside that word.
		/// </summary>
		public void GetSelectionAttributes(SelectionAttributesCallback callback)
		{
			// called to get selection attributes which will be used to determine
			// if button should be checked
			string scriptTableCheck = "typeof(getTable) !== 'undefined' ? getTable() != null : false;";
			// Moves back one word and extends forward one word to read the word, then restores the
			// saved range so the user's caret is unchanged.
			const string wordScript =
				@"	
					var selection = document.getSelection();
					if (selection.rangeCount > 0)
					{
						var originalRange = selection.getRangeAt(0);
					
						selection.modify('move', 'backward', 'word');
						selection.modify('extend', 'forward', 'word');
					
						var word = selection.toString().trim();

						selection.removeAllRanges();
						selection.addRange(originalRange);

						word;
					}";

			// Extends back to the word start and measures the length: with the caret after "hel"
			// in "hello", position is 3.
			const string positionScript =
				@"	
					var selection = document.getSelection();
					if (selection.rangeCount > 0)
					{
						var originalRange = selection.getRangeAt(0);
					
						// determine the position inside the current word
						selection.modify('extend', 'backward', 'word');
						var position = 0;
						if (selection.toString())
							position = selection.toString().length;

						selection.removeAllRanges();
						selection.addRange(originalRange);

						position;
					}";
			EvaluateJavaScript(new string[] { scriptTableCheck, wordScript, positionScript },
				message =>
				{
					using (var args = message.Arguments)
					{
						callback(new HtmlSelectionProperty()
						{
							TableSelected = args.GetBool(0),
							CurrentWord = args.GetString(1) ?? string.Empty,
							PositionInsideWord = args.GetInt(2)
						});
					}
				});
		}

		/// <summary>
		/// Reads the selected image. The script returns exactly 8 items when an image is selected
		/// and an empty array otherwise, so Count == 8 is the presence test. For data: sources only
		/// the part before the first comma is sent back, for example "data:image/png;base64", so
		/// the encoded payload is not transferred.
		/// </summary>
		public void GetImageAttributes(ImageAttributesCallback callback)
		{
			const string javaScript =
				@"
				var image = getImage();
				var arr = new Array();
				if (image)
				{
					arr.push(image.hasAttribute('width'));
					arr.push(image.hasAttribute('height'));
					arr.push(image.width);
					arr.push(image.height);
					arr.push(image.naturalWidth);
					arr.push(image.naturalHeight);
					var src = image.src;
					if (src.startsWith('data:')) {
						var i = src.indexOf(',');
						if (i > 0) {
							src = src.substr(0, i);
						}
						else {
							src = '';
						}
					}
					arr.push(src);
					arr.push(image.alt);
				}

				// return
				arr;";

			EvaluateJavaScript(javaScript,
				message =>
				{
					using (var args = message.Arguments)
					{
						using (var arr = args.GetList(0))
						{
							bool imageFound = arr.Count == 8;
							bool widthAttrSpecified = imageFound && arr.GetBool(0);
							bool heightAttrSpecified = imageFound && arr.GetBool(1);
							int width = imageFound ? arr.GetInt(2) : -1;
							int height = imageFound ? arr.GetInt(3) : -1;
							int realWidth = imageFound ? arr.GetInt(4) : -1;
							int realHeight = imageFound ? arr.GetInt(5) : -1;
							string source = imageFound ? arr.GetString(6) : String.Empty;
							string alt = imageFound ? arr.GetString(7) : String.Empty;

							// decode imageSize from image width and height
							ImageSize sizeTo = ImageSize.Custom;
							// An image with neither width nor height attribute starts as Default;
							// otherwise it starts as Custom. Either is replaced if a named size
							// matches below.
							if (!widthAttrSpecified && !heightAttrSpecified)
							{
								sizeTo = ImageSize.Default;
							}

							ImageSize realSize = ImageSize.Custom;
							// A named size matches when the displayed width equals its bound and
							// the height fits within it, or the height equals its bound and the
							// width fits. For example, 640×400 matches Medium (640 = 640, 400 ≤
							// 480). With no image both values are -1, so nothing matches.
							foreach (var pair in imageSizes)
							{
								if ((width != pair.Value.Width || height > pair.Value.Height)
									&& (height != pair.Value.Height || width > pair.Value.Width))
									continue;

								sizeTo = pair.Key;
								break;
							}
							// The natural size maps to the first bound that it reaches in either
							// dimension. For example, 800×600 fails Large (800 < 1024 and 600 <
							// 768) and takes Medium. An image under 300×200 in both dimensions
							// stays Custom.
							foreach (var pair in imageSizes)
							{
								if (realWidth >= pair.Value.Width || realHeight >= pair.Value.Height)
								{
									realSize = pair.Key;
									break;
								}
							}

							callback(new HtmlImageProperty(sizeTo, new Size(width, height), new Size(realWidth, realHeight), realSize, source, alt));
						}
					}
				});
		}

		public void GetListAttributes(HtmlCallback callback)
		{
			// Returns null when the page scripts that define getListType are not loaded.
			const string jsFunc = "typeof(getListType) != 'undefined' ? getListType() : null";

			EvaluateJavaScript(jsFunc,
				message =>
				{
					using (var args = message.Arguments)
					{
						callback(args.GetString(0));
					}
				}
			);
		}

		/// <summary>
		/// Suspension nests. Only the first call turns off the page's allowModify flag in the given
		/// frame, and calls must be balanced by ResumeModifyEvents. LoadStarted suspends for each
		/// frame, and the OnDocumentChange init path resumes.
		/// </summary>
		public void SuspendModifyEvents(CefFrame frame)
		{
			if (suspendModifyCounter == 0)
			{
				allowModifyEvent = false;
				const string javaScript =
					@"allowModify = false; ";
				WebBrowser.ExecuteJavaScript(javaScript, frame);
			}
			suspendModifyCounter++;
		}

		public void ResumeModifyEvents(CefFrame frame)
		{
			// The flag is re-enabled in the page only when the last outstanding suspension is
			// released.
			suspendModifyCounter--;

			if (suspendModifyCounter == 0)
			{
				allowModifyEvent = true;
				const string javaScript =
					@"allowModify = true; ";
				WebBrowser.ExecuteJavaScript(javaScript, frame);
			}
		}

		#endregion

		#region Editing functions

		/// <summary>
		/// The page's editability follows ReadOnly; called on browser creation, at init and after
		/// document replacement or edit.
		/// </summary>
		private void refreshContentEditable()
		{
			WebBrowser.Editable = !readOnly;
		}

		/// <summary>
		/// Pushes the URL-detection and capitalisation settings into page variables. bool.ToString
		/// gives "True"/"False", so ToLower yields valid JavaScript literals.
		/// </summary>
		private void refreshKeyPressEvents()
		{
			var javaScript = string.Format(@"allowLinksDetect = {0}; capitalizeFirstLetter = {1}; ",
					autoDetectURL.ToString().ToLower(),
					capitalizeFirstLetter.ToString().ToLower());

			WebBrowser.ExecuteJavaScript(javaScript);
		}

		/// <summary>
		/// Runs a built-in editing command with no value, directly and without the isLoaded guard.
		/// </summary>
		private void execCommand(string command)
		{
			var javaScript = "document.execCommand(\"" + command + "\", false)";

			ExecuteJavaScript(javaScript);
		}

		/// <summary>
		/// Same as above with a value, which is JS-string-encoded and passed in single quotes.
		/// </summary>
		private void execCommand(string command, object data)
		{
			var javaScript = "document.execCommand(\"" + command + "\", false, '" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(data.ToString(), false) + "')";

			ExecuteJavaScript(javaScript);
		}

		private void execCommandText(string command)
		{
			execCommandText(command, null);
		}

		/// <summary>
		/// Calls the page's execCommandText wrapper through the isLoaded guard. Data is quoted
		/// without further encoding and null becomes JS null: ("FontSize", 3) produces
		/// execCommandText('FontSize', '3').
		/// </summary>
		private void execCommandText(string command, object data)
		{
			ExecuteJavaScriptWithTest(string.Format("execCommandText('{0}', {1})", command, data == null ? "null" : "'" + data.ToString() + "'"));
		}

		#endregion

		#region IFrameUIRendering Members

		/// <summary>
		/// Dispatches page notifications by the function name in argument 0. Most branches hop to
		/// the UI thread with BeginInvoke before touching WinForms objects; selectionChange raises
		/// its event directly on the calling thread.
		/// </summary>
		private void webBrowser_JsFunctionCallback(CefProcessMessage message, CefFrame frame)
		{
			using (var args = message.Arguments)
			{
				string functionName = args.GetString(0);
				switch (functionName)
				{
					case "selectionChange":
						if (SelectionChanged != null)
							SelectionChanged(this, EventArgs.Empty);
						break;
					case "linkMouseEnter":
						{
							// Nothing is shown for links without an href or when tooltips are
							// disabled.
							var href = args.GetString(4);

							if (string.IsNullOrEmpty(href) || !showLinkToolTip)
								return;

							Rectangle linkRect;
							using (var linkRectDictionary = args.GetDictionary(3))
							{
								linkRect = GetRectFromJSRect(linkRectDictionary);
							}

							BeginInvoke(new MethodInvoker(() =>
							{
								// While Ctrl is held the hint is not shown.
								if (ModifierKeys != Keys.Control)
								{
									try
									{
										// Percent-escapes are decoded for display; a malformed
										// escape leaves the raw href.
										href = Uri.UnescapeDataString(href);
									}
									catch (UriFormatException) { }

									var urlNeededArgs = new LinkUrlNeededEventArgs(href);
									// Handlers may replace the URL shown; the result is then
									// capped at 128 characters plus an ellipsis.
									OnLinkUrlNeeded(urlNeededArgs);
									href = urlNeededArgs.Url;

									if (href.Length > 128)
										href = href.Substring(0, 128) + "…";

									var help = HtmlEditorControl.Resources.htmleditorcontrol_base.CtrlClickToFollowLink;
									// The follow hint is adjusted on Mac to name Shift instead of
									// Ctrl.
									if (this.IsRunningOnMac())
									{
										help = help.Replace("Ctrl+", "Shift+");
									}
									// The tooltip is placed under the link: the page rectangle is
									// scaled to device pixels, x is clamped at 0 and the bottom at
									// the control height.
									toolTipLink.Show(string.Format("{0}\r\n{1}", href, help),
										this, Math.Max(0, ScaleUtils.Scale(this, linkRect.X)), Math.Min(ScaleUtils.Scale(this, linkRect.Bottom), Height));
								}
							}));
						}
						break;
					case "linkMouseLeave":
						BeginInvoke(new MethodInvoker(() => toolTipLink.Hide(this)));
						break;
					case "linkClick":
						{
							var href = args.GetString(4);
							// A Ctrl+click on a link with an href passes that href to Load.
							if (ModifierKeys == Keys.Control && !string.IsNullOrEmpty(href))
							{
								Load(href);
							}
						}
						break;
					case "windowScroll":
						BeginInvoke(new MethodInvoker(() => toolTipLink.Hide(this)));
						break;
					case "mouseUp":
						BeginInvoke(new MethodInvoker(() =>
						{
							// Ends a format-painting gesture. The captured format is compared with
							// the new selection's state; only toggles that differ are flipped,
							// while font name, size (rounded to one decimal, 10.46 to 10.5) and
							// highlight are always set. The text colour is set only when it is
							// non-empty.
							if (formatPainting)
							{
								// apply text formatting
								if (paintFormatInfo != null)
								{
									// Copied to a local because cancelPaintFormat below clears the
									// field before the asynchronous font query returns.
									var textFormatInfo = paintFormatInfo;

									GetFontAttributes(prop =>
									{
										if (prop.Bold != textFormatInfo.FontStyle.Bold)
											FormatBold();

										if (prop.Italic != textFormatInfo.FontStyle.Italic)
											FormatItalic();

										if (prop.Underline != textFormatInfo.FontStyle.Underline)
											FormatUnderline();

										if (prop.Strikeout != textFormatInfo.FontStyle.Strikeout)
											FormatStrikeout();

										if (prop.Subscript != textFormatInfo.FontStyle.Subscript)
											FormatSubscript();

										if (prop.Superscript != textFormatInfo.FontStyle.Superscript)
											FormatSuperscript();

										SetFont(textFormatInfo.FontStyle.Name);
										SetFontSize( ((float)Math.Round(textFormatInfo.FontStyle.RealSize * 10)) / 10, textFormatInfo.FontStyle.RealSizeUnit);

										if (!textFormatInfo.TextColor.IsEmpty)
											SetFontColor(textFormatInfo.TextColor);
										SetHighlightColor(textFormatInfo.BackColor);
									});
								}

								cancelPaintFormat();
							}
						}));
						break;
					case "textModified":
						BeginInvoke(new MethodInvoker(() =>
						{
							if (Modified != null)
								Modified(this, EventArgs.Empty);
						}));
						break;
				}
			}
		}

		#endregion

		#region Getting browser style effect.

		/// <summary>
		/// A main-frame load marks the editor as not loaded so the next document change
		/// reinitialises it; every frame's load suspends modify events until that init resumes
		/// them.
		/// </summary>
		private void WebBrowser_LoadStarted(object sender, LoadStartEventArgs e)
		{
			if (e.Frame.IsMain)
			{
				loaded = false;
			}
			SuspendModifyEvents(e.Frame);
		}

		/// <summary>
		/// Completed changes only rewire link callbacks, then fall through to the base call at the
		/// end. Once loaded, other changes go to the base and, for Replaced or Edited, re-apply
		/// editability and key settings; a Replaced document also gets its events reassigned. The
		/// return avoids a second base call.
		/// </summary>
		protected override void OnDocumentChange(DocumentChangeEventArgs e)
		{
			if (e.ChangeType == DocumentChangeType.Completed)
			{
				ExecuteJavaScriptWithTest("setLinksCallbacks()");
			}
			else if (loaded)
			{
				base.OnDocumentChange(e);

				if (e.ChangeType == DocumentChangeType.Replaced || e.ChangeType == DocumentChangeType.Edited)
				{
					refreshContentEditable();
					refreshKeyPressEvents();
				}

				if (e.ChangeType == DocumentChangeType.Replaced)
					WebBrowser.ExecuteJavaScript("assignEvents()");

				return;
			}
			else
			{
				// First change after a load: register callbacks, inject the scripts, apply
				// settings, then release the suspension taken in WebBrowser_LoadStarted.
				assignJSCallbacks();

				using (var tableStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("HtmlEditorControl.HtmlEditorBrowser_table.js"))
				using (var tableReader = new StreamReader(tableStream))
				using (var mainStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("HtmlEditorControl.HtmlEditorBrowser_main.js"))
				using (var mainReader = new StreamReader(mainStream))
				using (var imageStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("HtmlEditorControl.HtmlEditorBrowser_image.js"))
				using (var imageReader = new StreamReader(imageStream))
				{
					string fontUnits = CommonUIUtils.UIFontUnit == GraphicsUnit.Pixel ? "px" : "pt";

					// The three embedded scripts are concatenated ahead of the variable
					// assignments so the globals they use exist. allowModify receives the current
					// (suspended) state, and forward slashes in the link pattern are escaped so it
					// can sit inside a /…/i literal.
					var jsInit =
						string.Format(@"{0} {1} {2} 
											transparentSelectionStyleName = '{3}'; 
											allowModify = {4};	
											dragDropSelectionId = '{5}';
											tableDesignStyleName = '{6}';
											RESIZE_BAR_CLASS = '{7}';
											regex = /{8}/i;
											fontUnits = '{9}';",
											tableReader.ReadToEnd(), mainReader.ReadToEnd(), imageReader.ReadToEnd(),
											TransparentSelectionStyleName,
											allowModifyEvent.ToString().ToLower(),
											dragDropSelectionId,
											TableDesignStyleName,
											tableResizeBarsClassName,
											HtmlConversion.LinkOnlyRegularExpression.Replace("/", "\\/"),
											fontUnits);

					ExecuteJavaScript(jsInit, "editor");
				}

				// The table CSS is inserted after the scripts and registered under
				// TableDesignStyleName so cleanup can remove it.
				InsertStyle(tableStyle, TableDesignStyleName);
					
				refreshContentEditable();
				refreshKeyPressEvents();

				if (!loaded)
				{
					SetCaretOnStart();
					loaded = true;
					if (beforeLoadTextBuilder != null)
					{
						// Keys typed during loading are inserted now, after the caret has been
						// reset to the start.
						SetSelectedText(beforeLoadTextBuilder.ToString());
						beforeLoadTextBuilder = null;
					}
				}
				// Balances the SuspendModifyEvents from LoadStarted for this frame.
				ResumeModifyEvents(e.Frame);

				// switch to right-to-left formatting when the current input language is right-to-left
				var lang = CommonUIUtils.GetCurrentInputLanguage();
				try
				{
					// A right-to-left input language switches the new document to RTL formatting;
					// a language name with no matching culture is ignored.
					var culture = CultureInfo.GetCultureInfo(lang);
					if (culture.TextInfo.IsRightToLeft)
					{
						FormatRtL();
					}
				}
				catch (CultureNotFoundException)
				{
				}

			}

			base.OnDocumentChange(e);
		}

		#endregion

		#region Overriden control methods

		protected override bool IsInputKey(Keys keyData)
		{
			// While editable, every key is treated as input for the control; read-only defers to
			// the base rule.
			return !ReadOnly || base.IsInputKey(keyData);
		}

		/// <summary>
		/// Routes clipboard window messages into the editor's own handlers. Cut and copy are
		/// consumed. Paste is consumed whenever PasteInternal returns true. The message named
		/// WM_SELECTALL selects all and is still passed on to the base.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			const int WM_CUT = 0x0300;
			const int WM_COPY = 0x0301;
			const int WM_PASTE = 0x0302;
			const int WM_SELECTALL = 0x0404;

			switch (m.Msg)
			{
				case WM_CUT:
					Cut();
					return;
				case WM_COPY:
					Copy();
					return;
				case WM_PASTE:
					if (PasteInternal())
						return;
					break;
				case WM_SELECTALL:
					SelectAll();
					break;
			}

			base.WndProc(ref m);
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Order matters in this method. Copy is checked before the ReadOnly test so copying
			// works in read-only mode. In most branches with ShortcutsEnabled false, the key goes
			// to base processing but is still reported as handled.
			var keyArgs = new KeyEventArgs(keyData);

			if (keyArgs.KeyData.IsCopy())
			{
				if (!ShortcutsEnabled && keyArgs.KeyCode == Keys.C)
				{
					base.ProcessCmdKey(ref msg, keyData);
					return true;
				}

				Copy();
				return true;
			}

			if (ReadOnly)
				return base.ProcessCmdKey(ref msg, keyData);

			// Ctrl+Shift+V pastes plain text unless right Shift is down without right Ctrl. In
			// that case it skips the remaining shortcut checks and reaches the direction check and
			// base processing.
			if (keyArgs.Modifiers == (Keys.Control | Keys.Shift) && keyArgs.KeyCode == Keys.V)
			{
				if (Win32.GetKeyState((int)Keys.RShiftKey) >= 0 || Win32.GetKeyState((int)Keys.RControlKey) < 0)
				{
					if (!ShortcutsEnabled)
					{
						base.ProcessCmdKey(ref msg, keyData);
						return true;
					}

					PastePlain();
					return true;
				}
			}
			else if (keyArgs.KeyData.IsPaste())
			{
				if (!ShortcutsEnabled && keyArgs.KeyCode == Keys.V)
				{
					base.ProcessCmdKey(ref msg, keyData);
					return true;
				}

				return PasteInternal();
			}
			else if (keyArgs.Modifiers == Keys.Control && keyArgs.KeyCode == Keys.F)
			{
				if (!ShortcutsEnabled)
				{
					base.ProcessCmdKey(ref msg, keyData);
					return true;
				}

				ShowFindReplaceDialog(false);
				return true;
			}
			else if (keyArgs.KeyData.IsCut())
			{
				if (!ShortcutsEnabled)
				{
					base.ProcessCmdKey(ref msg, keyData);
					return true;
				}

				Cut();
				return true;
			}
			else if (keyArgs.KeyData.IsUndo())
			{
				if (!ShortcutsEnabled)
				{
					base.ProcessCmdKey(ref msg, keyData);
					return true;
				}

				Undo();
				return true;
			}
			else if (keyArgs.KeyData.IsRedo())
			{
				if (!ShortcutsEnabled)
				{
					base.ProcessCmdKey(ref msg, keyData);
					return true;
				}

				Redo();
				return true;
			}
			else if (keyArgs.Modifiers == Keys.Control && keyArgs.KeyCode == Keys.I)
			{
				// Ctrl+I, Ctrl+U and Ctrl+B are always consumed, even when formatting shortcuts
				// are off.
				if (ShortcutsFormattingEnabled)
					FormatItalic();
				return true;
			}
			else if (keyArgs.Modifiers == Keys.Control && keyArgs.KeyCode == Keys.U)
			{
				if (ShortcutsFormattingEnabled)
					FormatUnderline();
				return true;
			}
			else if (keyArgs.Modifiers == Keys.Control && keyArgs.KeyCode == Keys.B)
			{
				if (ShortcutsFormattingEnabled)
					FormatBold();
				return true;
			}
			else if (keyArgs.Modifiers == Keys.Shift && keyArgs.KeyCode == Keys.Tab)
			{
				// In a list, Shift+Tab outdents. Elsewhere, with a collapsed caret, it deletes the
				// four preceding characters if they are all whitespace, mirroring Tab's four-space
				// insert; otherwise it collapses the selection. The result is passed to OnKeyDown
				// as Handled.
				const string js =
					@"
									var ret = false;
									if (document.queryCommandState('InsertOrderedList') || document.queryCommandState('InsertUnorderedList')) 
									{ 
										document.execCommand('outdent', false, null);
										ret = true;
									}
									else
									{
										var selection = document.getSelection();
										
										if (selection.toString().length == 0 && selection.rangeCount > 0)
										{
											var rng = selection.getRangeAt(0);
											if (rng.startOffset >=4)
											{
												rng.setStart(rng.startContainer, rng.startOffset - 4);
												if (rng.toString().trim() == '')
												{
													rng.deleteContents();
													ret = true;
												}
											}

											if (!ret)
												selection.collapseToEnd();
										}
									}

									ret; ";

				EvaluateJavaScript(js,
					message =>
					{
						using (var args = message.Arguments)
						{
							bool handled = args.GetBool(0);

							BeginInvoke(new MethodInvoker(() => this.OnKeyDown(new KeyEventArgs(Keys.Shift | Keys.Tab) { Handled = handled })));
						}
					});
				return true;
			}
			else if (keyArgs.KeyCode == Keys.Tab && !ImmHasMarkedText())
			{
				// Tab indents list items and otherwise inserts four spaces.
				const string js = @"if (document.queryCommandState('InsertOrderedList') || document.queryCommandState('InsertUnorderedList')) 
					{ document.execCommand('indent', false, null); }
					else
					{ document.execCommand('InsertText', false, '    '); }";
				ExecuteJavaScript(js);
				return true;
			}
			else if (keyArgs.KeyCode == Keys.Space && keyArgs.Modifiers == Keys.Control)
			{
				FormatRemove();
				return true;
			}
			else if (ShortcutsEnabled && ShortcutsFormattingEnabled)
			{
				if (keyArgs.Modifiers == Keys.Control && keyArgs.KeyCode == Keys.K)
				{
					InsertLink();
					return true;
				}

				else if (keyArgs.KeyData.HasDisjointModifier() && keyArgs.Shift && keyArgs.KeyCode == Keys.I)
				{
					InsertImage();
					return true;
				}

                else if (keyArgs.Modifiers == Keys.Control && keyArgs.KeyCode == Keys.M)
                {
					InsertImageAsLink();
					return true;
                }
			}

			// RTL
			if (keyArgs.KeyData.HasDisjointModifier() && (Win32.GetKeyState((int)Keys.RShiftKey) & 0x8000) == 0x8000)
			{
				if (countPressedKeysWithoutCtrlShift() == 0)
				{
					formatRtl = true;
					return true;
				}
			}
			// LTR
			else if (keyArgs.KeyData.HasDisjointModifier() && (Win32.GetKeyState((int)Keys.LShiftKey) & 0x8000) == 0x8000)
			{
				if (countPressedKeysWithoutCtrlShift() == 0)
				{
					formatLtr = true;
					return true;
				}
			}

			return base.ProcessCmdKey(ref msg, keyData);
		}

		private bool ImmHasMarkedText()
		{
			return false;
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			// Acts only on releasing the Ctrl+Shift pair, and only if the current input language
			// has right-to-left ranges, so a pending direction is ignored for other languages.
			if (e.KeyData == (Keys.Control | Keys.ShiftKey) || e.KeyData == (Keys.Shift | Keys.ControlKey))
			{
				if (formatLtr || formatRtl)
				{
					var lang = CommonUIUtils.GetCurrentInputLanguage();
					try
					{
						var culture = CultureInfo.GetCultureInfo(lang);
						string cultureName = culture.NativeName;

						var rtlRanges = new List<TextRange>(RtlTextUtils.GetRtlRanges(cultureName));

						if (rtlRanges.Count > 0)
						{
							if (formatRtl)
							{
								FormatRtL();
								e.Handled = true;
							}
							else if (formatLtr)
							{
								FormatLtR();
								e.Handled = true;
							}
						}
					}
					catch (CultureNotFoundException)
					{
					}
				}
			}

			// Pending direction flags never outlive one key-up, whether or not they were applied.
			formatRtl = formatLtr = false;

			base.OnKeyUp(e);
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);

			// Characters typed before init are buffered and inserted once the page is ready.
			if (!loaded)
			{
				if (beforeLoadTextBuilder == null)
					beforeLoadTextBuilder = new StringBuilder();

				beforeLoadTextBuilder.Append(e.KeyChar);
			}
		}

		protected override void OnDragLeave(EventArgs e)
		{
			base.OnDragLeave(e);

			// Removes the drag placeholder span when the drag leaves the control.
			var javaScript = "id = '" + dragDropSelectionId + "'; ";
			javaScript += @"
					var span = document.getElementById(id);

					if (span) 
						span.outerHTML = '';
					";

			ExecuteJavaScript(javaScript);
		}

		/// <summary>
		/// Builds one script for an accepted copy or move drop. On Mac a bitmap is saved to a
		/// temporary file and inserted as an image tag; otherwise HTML wins over plain text.
		/// Unsupported data inserts nothing. Effect is reset to None in all cases that reach the
		/// data check.
		/// </summary>
		protected override void OnDragDrop(DragEventArgs drgevent)
		{
			base.OnDragDrop(drgevent);

			if (drgevent.Effect == DragDropEffects.Copy || drgevent.Effect == DragDropEffects.Move)
			{
				if (drgevent.Data != null)
				{
					StringBuilder sb = StringBuilderCache.Acquire();
					bool unsupported = false;

					sb.Append("var html = null, text = null, deleteSelected = false, x = 0, y = 0; ");

					if (drgevent.Data.GetDataPresent(DataFormats.Bitmap) && this.IsRunningOnMac())
					{
						var image = drgevent.Data.GetData(DataFormats.Bitmap) as Image;
						string path = image != null ? ImageExtensions.SaveToTemporaryFile(image, null) : null;

						if (!string.IsNullOrEmpty(path))
						{
							var imageHtml = new StringBuilder();
							CreateInsertImageHtml(imageHtml, path);
							StringBuilderExtensions.Append(sb, "html = '", JsUtils.JavaScriptStringEncodeNoXmlEmbed(imageHtml.ToString(), false), "'; ");
						}
					}
					else if (drgevent.Data.GetDataPresent(DataFormats.Html))
					{
						var html = ClipboardHelper.GetHtmlFromDataObject(drgevent.Data);
						StringBuilderExtensions.Append(sb, "html = '", JsUtils.JavaScriptStringEncodeNoXmlEmbed(html, false), "'; ");
					}
					else if (drgevent.Data.GetDataPresent(DataFormats.Text))
					{
						var text = drgevent.Data.GetData(DataFormats.Text) as string ?? string.Empty;
						StringBuilderExtensions.Append(sb, "text = '", JsUtils.JavaScriptStringEncodeNoXmlEmbed(text, false), "'; ");
					}
					else
					{
						unsupported = true;
					}

					if (!unsupported)
					{
						// Screen coordinates become page coordinates: client point divided by the
						// horizontal scale, so x 300 at 150% becomes 200.
						var point = PointToClient(new Point(drgevent.X, drgevent.Y));
						float scale = ScaleUtils.GetScaleFactor(this).Width;
						point = new Point((int)(point.X / scale), (int)(point.Y / scale));

						// For a move dragged from inside this editor, the source selection is
						// deleted with an empty InsertText before the caret moves to the drop
						// point.
						StringBuilderExtensions.Append(sb, "deleteSelected = ", IsDragging && drgevent.Effect == DragDropEffects.Move ? "true" : "false", "; ");
						StringBuilderExtensions.Append(sb, "x = ", point.X.ToString(), "; ");
						StringBuilderExtensions.Append(sb, "y = ", point.Y.ToString(), "; ");
						StringBuilderExtensions.Append(sb, "id = '", dragDropSelectionId, "'; ");

						sb.Append(@"

					var span = document.getElementById(id);

					if (span) 
						span.outerHTML = '';

					var rng = document.caretRangeFromPoint(x, y);

					if (rng) {

						if (deleteSelected)
							document.execCommand('InsertText', false, '');

						var selection = document.getSelection();
						selection.removeAllRanges();
						selection.addRange(rng);
}
						if (html)
							document.execCommand('InsertHTML', false, html);
						else
							document.execCommand('InsertText', false, text);
					");

						ExecuteJavaScript(sb.ToString());
					}

					StringBuilderCache.Release(sb);

					drgevent.Effect = DragDropEffects.None;
				}
			}
		}

		protected override void OnDragEnter(DragEventArgs drgevent)
		{
			// Bit 8 of KeyState is the Ctrl key. Ctrl while dragging HTML from inside this editor
			// copies, any other HTML drag moves, and plain text always moves.
			if (drgevent.Data != null)
			{
				if (drgevent.Data.GetDataPresent(DataFormats.Html))
				{
					// Ctrl key held while dragging inside the editor copies the content
					drgevent.Effect = (drgevent.KeyState & 8) != 0 && IsDragging ? DragDropEffects.Copy : DragDropEffects.Move;
				}
				else if (drgevent.Data.GetDataPresent(DataFormats.Text))
				{
					drgevent.Effect = DragDropEffects.Move;
				}
			}

			base.OnDragEnter(drgevent);
		}

		/// <summary>
		/// Keeps the effect updated during the drag and asks the page to draw the drop caret at the
		/// scaled point.
		/// </summary>
		protected override void OnDragOver(DragEventArgs drgevent)
		{
			if (drgevent.Data != null)
			{
				if (drgevent.Data.GetDataPresent(DataFormats.Html) || drgevent.Data.GetDataPresent(DataFormats.Text) || drgevent.Data.GetDataPresent(DataFormats.Bitmap))
				{
					drgevent.Effect = (drgevent.KeyState & 8) != 0 && IsDragging ? DragDropEffects.Copy : DragDropEffects.Move;

					var point = PointToClient(new Point(drgevent.X, drgevent.Y));
					float scale = ScaleUtils.GetScaleFactor(this).Width;
					point = new Point((int)(point.X / scale), (int)(point.Y / scale));

					ExecuteJavaScriptWithTest(string.Format("showDragCaretOnPosition({0}, {1})", point.X.ToString(), point.Y.ToString()));
				}
			}

			base.OnDragOver(drgevent);
		}

		#endregion

		#region Clipboard methods
		/// <summary>
		/// Copies the selection's HTML and text to the clipboard and then deletes the selection.
		/// Both steps are in one try, so a clipboard failure leaves the selection in place, and an
		/// empty selection does nothing.
		/// </summary>
		public void Cut()
		{
			if (Browser == null) return;

			// get selected html and text, and put it in clipboard

			GetSelectedHtmlAndText((selectedHtml, selectedText) =>
			{
				if (!string.IsNullOrEmpty(selectedHtml))
				{
					try
					{
						ClipboardHelper.CopyToClipboard(selectedHtml, selectedText);

						// remove selection
						SetSelectedText(string.Empty);
					}
					catch (ExternalException)
					{
					}
				}
			});
		}

		protected virtual bool PasteInternal()
		{
			// Reports the paste as handled in every case.
			if (!ShortcutsFormattingEnabled)
				PastePlain();
			else
				Paste();

			return true;
		}

		/// <summary>
		/// Chooses how to paste. Cancel inserts nothing. The default mode raises BeforePaste on the
		/// PasteNeeded args and inserts their PasteHtml. With no BeforePaste handlers the browser's
		/// native paste runs. Otherwise the clipboard HTML (or escaped text, under SystemNoFormat
		/// or without HTML) is offered to BeforePaste and inserted. A clipboard error or empty
		/// clipboard falls back to native paste. setLinksCallbacks rewires any pasted links.
		/// </summary>
		public void Paste()
		{
			// ensure whether this clipboard data should be pasted in full
			var pasteArgs = new PasteNeededEventArgs();
			if (PasteNeeded != null)
				PasteNeeded(this, pasteArgs);

			if (pasteArgs.Mode == PasteMode.Cancel)
			{
				ExecuteJavaScriptWithTest("setLinksCallbacks()");
				return;
			}

			if (pasteArgs.Mode == default(PasteMode))
			{
				if (BeforePaste != null)
					BeforePaste(this, pasteArgs);

				SetSelectedHtml(pasteArgs.PasteHtml);

				ExecuteJavaScriptWithTest("setLinksCallbacks()");
				return;
			}
			
			if (BeforePaste == null)
			{
				// paste it as is
				if (Browser != null)
				{
					var mainFrame = Browser.GetMainFrame();
					mainFrame.Paste();
				}

				return;
			}

			try
			{
				PasteEventArgs eventArgs = null;
				var dataObject = Clipboard.GetDataObject();
				if (pasteArgs.Mode != PasteMode.SystemNoFormat && dataObject != null && dataObject.GetDataPresent(DataFormats.Html))
				{
					var clipboardData = ClipboardHelper.GetHtmlFromDataObject(dataObject);
					eventArgs = new PasteEventArgs();
					eventArgs.PasteHtml = clipboardData ?? string.Empty;
				}
				else if (dataObject != null && dataObject.GetDataPresent(DataFormats.Text))
				{
					eventArgs = new PasteEventArgs();
					eventArgs.PasteHtml = HtmlEscapePlain(Clipboard.GetText());
				}

				if (eventArgs != null)
				{
					BeforePaste(this, eventArgs);
					SetSelectedHtml(eventArgs.PasteHtml);
					ExecuteJavaScriptWithTest("setLinksCallbacks()");
					return;
				}

			}
			catch (ExternalException)
			{
			}

			if (Browser != null)
			{
				// paste it
				var mainFrame = Browser.GetMainFrame();
				mainFrame.Paste();
			}

			ExecuteJavaScriptWithTest("setLinksCallbacks()");
		}

		public void PastePlain()
		{
			try
			{
				// Only text is considered; a clipboard without text does nothing.
				if (Clipboard.ContainsText())
				{
					string plainText = Clipboard.GetText();
					if (BeforePaste != null)
					{
						// The text is wrapped as escaped HTML so handlers can convert it. If they
						// leave the string unchanged it is inserted as plain text; any change is
						// inserted as HTML.
						var fullPlainText = string.Format("<span>{0}</span>", HtmlEscapePlain(plainText));

						// fire BeforePaste event for conversion
						var eventArgs = new PasteEventArgs();
						eventArgs.PasteHtml = fullPlainText;
						BeforePaste(this, eventArgs);
						if (eventArgs.PasteHtml == fullPlainText)
						{
							// paste is denied
							SetSelectedText(plainText);
						}
						else
						{
							// pasting a custom HTML, which will be further
							// transformed
							SetSelectedHtml(eventArgs.PasteHtml);
						}
					}
					else
					{
						SetSelectedText(plainText);
					}
				}
			}
			catch (ExternalException)
			{
				// Clipboard access failures are reported to the user instead of propagating.
				MailClient.Common.UI.MessageBox.Show(HtmlEditorControl.Resources.htmleditorcontrol_base.PasteOperationFailed, HtmlEditorControl.Resources.htmleditorcontrol_base.PasteFailed, MessageBoxButtons.OK,
								MessageBoxIcon.Error);
			}
		}

		public void Undo()
		{
			if (Browser != null)
			{
				var mainFrame = Browser.GetMainFrame();
				mainFrame.Undo();

                // After undo the page scrolls the restored selection into view; Redo does the
                // same.
                ExecuteJavaScript("scrollToSelectionElement();");
			}
		}

		public void Redo()
		{
			if (Browser != null)
			{
				var mainFrame = Browser.GetMainFrame();
				mainFrame.Redo();

                ExecuteJavaScript("scrollToSelectionElement();");
			}
		}

		public void SelectAll()
		{
			// Uses Browser without a null check, unlike Undo and Redo.
			var mainFrame = Browser.GetMainFrame();
			mainFrame.SelectAll();
		}

		#endregion

		#region Inserting Text
		public void InsertLine()
		{
			execCommand("InsertHorizontalRule");
		}

		public void InsertSymbol()
		{
			// Opens the symbol picker in the font of the current selection, falling back to the
			// control's font when that family is not installed. Only one picker exists at a time;
			// a second request restores the open one.
			GetFontAttributes(prop =>
			{
				BeginInvoke(new MethodInvoker(() =>
				{
					FontFamily fontFamily = null;

					try
					{
						fontFamily = new FontFamily(prop.Name);
					}
					catch (ArgumentException)
					{
						// if font is not found.
						fontFamily = this.Font.FontFamily;
					}

					// The picker is created through a post to the current synchronization context;
					// without one, nothing is opened.
					if (SynchronizationContext.Current != null)
						SynchronizationContext.Current.Post((c) =>
						{
							if (insertSymbolForm == null)
							{
								insertSymbolForm = new FormInsertSymbol(fontFamily);
								insertSymbolForm.SymbolSelected += FormInsertSymbol_SymbolSelected;
								insertSymbolForm.FormClosed += InsertSymbolForm_FormClosed;
								insertSymbolForm.Show(this);
							}
							else
							{
								CommonUIUtils.Restore(insertSymbolForm); // if minimized
							}
						}, null);
				}));
			});
		}

		/// <summary>
		/// Opens the modal find/replace dialog seeded with the selected text and wired to the four
		/// methods below.
		/// </summary>
		public void ShowFindReplaceDialog(bool replace)
		{
			GetSelectedText(
				text =>
				{
					BeginInvoke(new MethodInvoker(() =>
					{
						using (FormFindAndReplace form = new FormFindAndReplace(text, FindReplaceReset, FindNext, FindReplaceOne, FindReplaceAll, replace))
						{
							form.ShowDialog(this);
                        }
                    }));
				}
			);
		}

		public void FindReplaceReset()
		{
			// Resets the selection through SetCaretOnStart so the next window.find starts without
			// the previous match selected.
			SetCaretOnStart();
		}

		public void FindNext(string findText, bool matchCase)
		{
			// window.find searches from the current selection; false means no further match, which
			// shows a message and resets.
			var javaScript = "window.find('" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(findText, false) + "', " + matchCase.ToString().ToLower() + "); ";

			EvaluateJavaScript(javaScript,
				message =>
				{
					using (var args = message.Arguments)
					{
						if (!args.GetBool(0))
						{
							BeginInvoke(new MethodInvoker(() =>
							{
								MailClient.Common.UI.MessageBox.Show(HtmlEditorControl.Resources.htmleditorcontrol_base.NoMoreOccurrencesFound, HtmlEditorControl.Resources.htmleditorcontrol_base.FindAndReplace3, MessageBoxButtons.OK, MessageBoxIcon.Information);
								FindReplaceReset();
							}));
						}
					}
				});
		}

		public void FindReplaceOne(string findText, string replaceText, bool matchCase)
		{
			// If the selection already equals the search text it is replaced directly; otherwise
			// the next match is found first. This equality test is exact and ignores matchCase. A
			// false result means nothing is left to replace.
			var javaScript =
				"var sel = document.getSelection().toString(); " +
				"var findText = '" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(findText, false) + "'; " +
				"var success = false;" +
				"if (sel == findText)" +
				"\tsuccess = true;" +
				"else" +
				"\tsuccess = window.find(findText, " + matchCase.ToString().ToLower() + "); " +
				"if (success) document.execCommand('InsertText', false, '" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(replaceText, false) + "'); " +
				"success;";

			EvaluateJavaScript(javaScript,
				message =>
				{
					using (var args = message.Arguments)
					{
						if (!args.GetBool(0))
						{
							BeginInvoke(new MethodInvoker(() =>
							{
								MailClient.Common.UI.MessageBox.Show(HtmlEditorControl.Resources.htmleditorcontrol_base.AllOccurrencesHaveBeen, HtmlEditorControl.Resources.htmleditorcontrol_base.FindAndReplace, MessageBoxButtons.OK, MessageBoxIcon.Information);
								FindReplaceReset();
							}));
						}
					}
				});
		}

		public void FindReplaceAll(string findText, string replaceText, bool matchCase)
		{
			// Repeats find-and-replace until window.find fails and reports the count: replacing
			// "a" with "b" in "a a a" yields 3.
			var javaScript =
				"var count = 0;" +
				"var replace = '" + JsUtils.JavaScriptStringEncode(replaceText) + "';" +
				"while(window.find('" + JsUtils.JavaScriptStringEncode(findText) + "', " + matchCase.ToString().ToLower() + ")) {" +
				"\tcount++;" +
				"\tdocument.execCommand('InsertText', false, replace); " +
				"}" +
				"count;";

			EvaluateJavaScript(javaScript,
				(message) =>
				{
					using (var args = message.Arguments)
					{
						var found = args.GetInt(0);
						BeginInvoke(new MethodInvoker(() =>
						{
							MailClient.Common.UI.MessageBox.Show(string.Format(HtmlEditorControl.Resources.htmleditorcontrol_base.OccurrencesReplaced, found), HtmlEditorControl.Resources.htmleditorcontrol_base.FindAndReplace2, MessageBoxButtons.OK, MessageBoxIcon.Information);
							FindReplaceReset();
						}));
					}
				});
		}

		public void ShowInsertTextDialog()
		{
			// The entered text is inserted as text; ShowInsertHtmlDialog below inserts it as HTML.
			using (FormEditHtml form = new FormEditHtml())
			{
				form.HTML = "";
				form.ReadOnly = false;
				form.SetCaption(HtmlEditorControl.Resources.htmleditorcontrol_base.EnterText);

				if (form.ShowDialog(this) == DialogResult.OK)
				{
					SetSelectedText(form.HTML);
				}
			}
		}

		public void ShowInsertHtmlDialog()
		{
			using (FormEditHtml form = new FormEditHtml())
			{
				form.HTML = "";
				form.ReadOnly = false;
				form.SetCaption(HtmlEditorControl.Resources.htmleditorcontrol_base.EnterHtml);

				if (form.ShowDialog(this) == DialogResult.OK)
				{
					SetSelectedHtml(form.HTML);
				}
			}
		}


		public void EditHtml()
		{
			// With no selection the whole document is edited; otherwise only the selection.
			GetSelectedText(
				text =>
				{
					if (string.IsNullOrEmpty(text))
						HtmlContentsEdit();
					else
						HtmlSelectedContentsEdit();
				});
		}

		public void HtmlContentsEdit()
		{
			// Edits the cleaned, formatted body HTML; OK replaces the entire content.
			GetCleanedInnerHtml(html =>
				{
					BeginInvoke(new MethodInvoker(() =>
					{
						using (FormEditHtml form = new FormEditHtml())
						{
							form.HTML = HtmlUtils.FormatHtml(html);
							form.ReadOnly = false;
							form.SetCaption(HtmlEditorControl.Resources.htmleditorcontrol_base.EditHtml);

							if (form.ShowDialog(this) == DialogResult.OK)
							{
								SetInnerHtml(form.HTML);
							}
						}
					}));
				}, HtmlCleanType.All);
		}

		public void HtmlSelectedContentsEdit()
		{
			// Edits the cleaned selected HTML; OK replaces only the selection.
			GetCleanedSelectedHtml(html =>
			{
				BeginInvoke(new MethodInvoker(() =>
				{
					using (FormEditHtml form = new FormEditHtml())
					{
						form.HTML = HtmlUtils.FormatHtml(html);
						form.ReadOnly = false;
						form.SetCaption(HtmlEditorControl.Resources.htmleditorcontrol_base.EditHtml);

						if (form.ShowDialog(this) == DialogResult.OK)
						{
							SetSelectedHtml(form.HTML);
						}
					}
				}));
			}, HtmlCleanType.All);
		}

		public void InsertDateTime()
		{
			// Inserts the local date and time as text, long date then long time, separated by a
			// space.
			DateTime dt = DateTime.Now;
			SetSelectedText(DateTimeUtils.ToLongDateString(dt) + " " + DateTimeUtils.ToLongTimeString(dt));
		}

		public void InsertOrEditTable()
		{
			// Opens the properties dialog for the table at the caret, or the insert prompt when
			// the caret is not in a table.
			EvaluateJavaScript("typeof(getTable) !== 'undefined' ? getTable() != null : false;",
				message =>
				{
					using (var args = message.Arguments)
					{
						if (args.GetBool(0))
						{
							TableEdit();
							return;
						}

						InsertTablePrompt();
					}
				});
		}

		public void Cleanup()
		{
			// Asks the page to remove the table resize bars.
			ExecuteJavaScriptWithTest("clearBars();");
		}

		private void TableEdit()
		{
			// Returns the table's properties as an array: caption text and align, table align,
			// border, columns of the first row, row count, padding, spacing, width (attribute or
			// computed), title and summary.
			const string tableProperties =
				@"
				var table = getTable();
				var arr = new Array();
				if (table)
				{
					arr.push(table.caption != null ? table.caption.innerText : '');
					arr.push(table.caption != null ? table.caption.align : '');
					arr.push(table.align);
					arr.push(table.border);
					arr.push(table.rows[0].cells.length);
					arr.push(table.rows.length);
					arr.push(table.cellPadding);
					arr.push(table.cellSpacing);
					arr.push(table.width ? table.width : window.getComputedStyle(table).width);
					arr.push(table.title);
					arr.push(table.summary);
				}

				// return
				arr;";

			EvaluateJavaScript(tableProperties,
				message =>
				{
					var tableProp = new HtmlTableProperty(true);
					using (var args = message.Arguments)
					{
						using (var arr = args.GetList(0))
						{
							tableProp.CaptionText = arr.GetString(0) ?? string.Empty;
							// The caption's align can be horizontal (left/right/center) or
							// vertical (top/bottom), so one value fills either CaptionAlignment or
							// CaptionLocation.
							switch ((arr.GetString(1) ?? string.Empty).ToLower())
							{
								case "left":
									tableProp.CaptionAlignment = HorizontalAlignOption.Left;
									break;

								case "right":
									tableProp.CaptionAlignment = HorizontalAlignOption.Right;
									break;

								case "center":
									tableProp.CaptionAlignment = HorizontalAlignOption.Center;
									break;

								case "top":
									tableProp.CaptionLocation = VerticalAlignOption.Top;
									break;

								case "bottom":
									tableProp.CaptionLocation = VerticalAlignOption.Bottom;
									break;
							}

							switch ((arr.GetString(2) ?? string.Empty).ToLower())
							{
								case "left":
									tableProp.TableAlignment = HorizontalAlignOption.Left;
									break;

								case "right":
									tableProp.TableAlignment = HorizontalAlignOption.Right;
									break;

								case "center":
									tableProp.TableAlignment = HorizontalAlignOption.Center;
									break;
							}

							byte bsvalue;
							if (byte.TryParse(arr.GetString(3) ?? string.Empty, out bsvalue))
								tableProp.BorderSize = bsvalue;

							tableProp.TableColumns = (byte)arr.GetInt(4);
							tableProp.TableRows = (byte)arr.GetInt(5);

							byte bvalue;
							if (byte.TryParse(arr.GetString(6) ?? string.Empty, out bvalue))
								tableProp.CellPadding = bvalue;

							if (byte.TryParse(arr.GetString(7) ?? string.Empty, out bvalue))
								tableProp.CellSpacing = bvalue;

							// "50%" gives 50 Percent and "420px" gives 420 Pixel. A value that
							// ushort cannot parse, such as "12.5px", keeps the default width but
							// still sets the unit. A missing width becomes 0 Pixel.
							var strWidth = arr.GetString(8);
							if (!string.IsNullOrEmpty(strWidth))
							{
								if (strWidth.TrimEnd().EndsWith("%"))
								{
									ushort width;
									if (ushort.TryParse(strWidth.Remove(strWidth.LastIndexOf("%"), 1), out width))
										tableProp.TableWidth = width;
									tableProp.TableWidthMeasurement = MeasurementOption.Percent;
								}
								else
								{
									ushort width;
									if (ushort.TryParse(strWidth.Replace("px", "").Trim(), out width))
										tableProp.TableWidth = width;
									tableProp.TableWidthMeasurement = MeasurementOption.Pixel;
								}
							}
							else
							{
								tableProp.TableWidth = 0;
								tableProp.TableWidthMeasurement = MeasurementOption.Pixel;
							}

							tableProp.Title = arr.GetString(9) ?? string.Empty;
							tableProp.Summary = arr.GetString(10) ?? string.Empty;
						}
					}

					BeginInvoke(new MethodInvoker(() =>
					{
						using (var form = new FormTableProperties())
						{
							form.TableProperties = tableProp;
							if (form.ShowDialog(this) == DialogResult.OK)
							{
								CreateOrEditTable(false, form.TableProperties);
							}
						}
					}));
				});
		}

		/// <summary>
		/// Inserts a table of the given size aligned like the surrounding text; Justify and any
		/// other value map to Left.
		/// </summary>
		public void InsertTable(int rowCount, int columnCount)
		{
			GetFontAttributes(prop =>
			{
				var tableProp = new HtmlTableProperty(true);
				tableProp.TableRows = (byte)rowCount;
				tableProp.TableColumns = (byte)columnCount;

				HorizontalAlignOption alignment;
				switch (prop.TextAlignment)
				{
					case HtmlTextAlignment.Left:
						alignment = HorizontalAlignOption.Left;
						break;
					case HtmlTextAlignment.Right:
						alignment = HorizontalAlignOption.Right;
						break;
					case HtmlTextAlignment.Center:
						alignment = HorizontalAlignOption.Center;
						break;
					default:
						alignment = HorizontalAlignOption.Left;
						break;
				}
				tableProp.TableAlignment = alignment;

				InsertTable(tableProp);
			});
		}

		private void InsertTable(HtmlTableProperty tableProp)
		{
			CreateOrEditTable(true, tableProp);
		}

		/// <summary>
		/// Builds one script for both creating and editing. Creation builds a detached table, adds
		/// a footer and inserts its outerHTML at the caret; editing changes the table at the caret
		/// in place.
		/// </summary>
		private void CreateOrEditTable(bool create, HtmlTableProperty tableProp)
		{
			string widthText = string.Empty;
			// A zero width writes nothing. Otherwise the width attribute is set and the inline
			// style width cleared so the attribute takes effect: 80 in Percent becomes
			// width="80%".
			if (tableProp.TableWidth > 0)
			{
				string tailChar = tableProp.TableWidthMeasurement == MeasurementOption.Percent ? "%" : string.Empty;
				widthText = "table.width = \"" + tableProp.TableWidth.ToString() + tailChar + "\"; " +
					"table.style.width = ''; ";
			}

			string captionText = string.Empty;
			// A caption is created or reused when there is caption text or a non-default location.
			// When editing with neither, an existing caption is deleted.
			if (!string.IsNullOrEmpty(tableProp.CaptionText) ||
				tableProp.CaptionLocation != default(VerticalAlignOption))
			{
				captionText = "var caption = (table.caption != null) ? table.caption : table.createCaption(); " +
					"caption.innerText = '" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(tableProp.CaptionText, false) + "'; ";
				if (tableProp.CaptionLocation != default(VerticalAlignOption))
				{
					captionText += "caption.align = \"" + tableProp.CaptionLocation.ToString() + "\"; ";
				}
			}
			else if (!create)
			{
				captionText = "if (table.caption != null) table.deleteCaption();";
			}

			string createString = create ? "var table = document.createElement('table');" :
				"var table = getTable();";

			// Row and column changes go through the page's editTableRowColumns; title and summary
			// are JS-encoded before being placed in the double-quoted strings.
			var javaScript = createString +
				string.Format(@"table.border = {0};
								editTableRowColumns(table, {1}, {2});
								table.align = ""{3}""
								table.cellPadding = ""{4}"";
								table.cellSpacing = ""{5}"";
								table.title = ""{6}"";
								table.summary = ""{7}""
								{8}
								{9}",
                                tableProp.BorderSize,
								tableProp.TableRows,
								tableProp.TableColumns,
								tableProp.TableAlignment.ToString().ToLower(),
								tableProp.CellPadding,
								tableProp.CellSpacing,
								JsUtils.JavaScriptStringEncodeNoXmlEmbed(tableProp.Title, false),
								JsUtils.JavaScriptStringEncodeNoXmlEmbed(tableProp.Summary, false),
								widthText,
								captionText);

			if (create)
				javaScript += @"table.createTFoot();" +
							   @"document.execCommand('InsertHTML', false, table.outerHTML);";

			ExecuteJavaScript(javaScript);
		}

		/// <summary>
		/// Prompts for new table properties with alignment taken from the surrounding text; nothing
		/// is inserted unless OK is chosen with at least one row and one column.
		/// </summary>
		public void InsertTablePrompt()
		{
			GetFontAttributes(prop =>
			{
				BeginInvoke(new MethodInvoker(() =>
				{
					var tableProp = new HtmlTableProperty(true);
					HorizontalAlignOption alignment;
					switch (prop.TextAlignment)
					{
						case HtmlTextAlignment.Right:
							alignment = HorizontalAlignOption.Right;
							break;
						case HtmlTextAlignment.Center:
							alignment = HorizontalAlignOption.Center;
							break;
						default:
							alignment = HorizontalAlignOption.Left;
							break;
					}

					tableProp.TableAlignment = alignment;

					using (var form = new FormTableProperties())
					{
						form.TableProperties = tableProp;
						if (form.ShowDialog(this) == DialogResult.OK && form.TableProperties.TableRows > 0 && form.TableProperties.TableColumns > 0)
						{
							InsertTable(form.TableProperties);
						}
					}
				}));
			});
		}

		public void InsertTableRow()
		{
			// Each row or column change refreshes the resize rectangle of the current table
			// afterwards.
			ExecuteJavaScriptWithTest("insertTableRow(); updateResizeRect(getTable()); ");
		}

		public void DeleteTableRow()
		{
			ExecuteJavaScriptWithTest("deleteTableRow(); updateResizeRect(getTable()); ");
		}

		public void InsertTableColumn()
		{
			ExecuteJavaScriptWithTest("insertTableColumn(); updateResizeRect(getTable()); ");
		}

		public void DeleteTableColumn()
		{
			ExecuteJavaScriptWithTest("deleteTableColumn(); updateResizeRect(getTable()); ");
		}

		/// <summary>
		/// Lets the user pick several images and inserts one img tag per file, each followed by a
		/// line break. If every file failed, the builder is empty and nothing is inserted.
		/// </summary>
		public void InsertImage()
		{
			using (OpenFileDialog ofd = new OpenFileDialog())
			{
				ofd.RestoreDirectory = true;
				ofd.Filter = string.Format("{0} (*.jpg, *.jpeg, *.gif, *.png, *.bmp, *.webp)|*.jpg;*.jpeg;*.gif;*.png;*.bmp;*.webp", 
					HtmlEditorControl.Resources.htmleditorcontrol_base.Images);
				ofd.Multiselect = true;
				if (ofd.ShowDialog() == DialogResult.OK)
				{
					StringBuilder sb = StringBuilderCache.Acquire();

					foreach (string path in ofd.FileNames)
					{
						CreateInsertImageHtml(sb, path);
						sb.AppendLine();
					}

					if (sb.Length > 0)
						SetSelectedHtml(sb.ToString());

					StringBuilderCache.Release(sb);
				}
			}
		}

        public void InsertImage(string location)
        {
            StringBuilder sb = StringBuilderCache.Acquire();

            CreateInsertImageHtml(sb, location);

            SetSelectedHtml(StringBuilderCache.GetStringAndRelease(sb));
        }

		/// <summary>
		/// Inserts or edits a link. Four scripts report whether the link helpers exist, the href of
		/// the anchor around the selection, the selected text and whether that anchor is fully
		/// selected. Without the helpers nothing happens. An explicit link skips the dialog, with
		/// text defaulting to the link; otherwise the dialog must return Yes.
		/// </summary>
		public void InsertLink(Uri link = null, string text = null, bool newLineAfter = false)
		{
			const string condition = @"typeof(getLink) === 'function'";
			const string jsBase = "var anchor = typeof(getLink) === 'function' ? getLink(true) : null;";
			const string anchorScript = jsBase + "anchor ? anchor.getAttribute('href') : '';";
			const string selectedTextScript = jsBase + "document.getSelection().toString();";
			const string isInsideAnchorScript = jsBase + "anchor ? isFullySelected(anchor) : false;";

			EvaluateJavaScript(new string[] { condition, anchorScript, selectedTextScript, isInsideAnchorScript },
				message =>
				{
					using (var args = message.Arguments)
					{
						if (!args.GetBool(0)) // condition
							return;

						var hrefLink = args.GetString(1) ?? string.Empty;
						var hrefText = args.GetString(2) ?? string.Empty;
						bool insideAnchor = args.GetBool(3);

						try
						{
							hrefLink = Uri.UnescapeDataString(hrefLink);
						}
						catch (UriFormatException) { }

						// Handlers may rewrite the URL shown. When it is empty or whitespace, the
						// selected text is offered as the link, so selecting "example.org"
						// prefills that address.
						var urlNeededArgs = new LinkUrlNeededEventArgs(hrefLink);
						OnLinkUrlNeeded(urlNeededArgs);
						hrefLink = urlNeededArgs.Url;

						// An existing anchor with an href that is fully selected is edited in
						// place instead of creating a new link.
						bool linkFollowing = !string.IsNullOrEmpty(hrefLink) && insideAnchor;
						if (string.IsNullOrWhiteSpace(hrefLink))
							hrefLink = hrefText;

						BeginInvoke(new MethodInvoker(() =>
						{
							bool linkEdit = false;
							if (link != null)
							{
								hrefLink = link.ToString();
								hrefText = text ?? hrefLink;
								linkEdit = true;
							}
							else
							{
								using (var form = new FormEnterHref(hrefText, hrefLink))
								{
									if (form.ShowDialog(this) == DialogResult.Yes)
									{
										hrefLink = form.HrefLink;
										hrefText = form.HrefText;
										linkEdit = true;
									}
								}
							}

							if (linkEdit)
							{
								var javaScript = "var href = '" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(hrefLink, false) + "';" +
									"var text = '" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(hrefText, false) +
									"';var imgSelected = (selectedElm != null && selectedElm.tagName.toLowerCase() == 'img');";

								if (!linkFollowing)
								{
									// A new link needs a non-empty href. Its text replaces the
									// anchor text unless an image is selected. The caret is then
									// collapsed to the end of the new anchor.
									if (!string.IsNullOrEmpty(hrefLink))
									{
										javaScript += @"	
									if (imgSelected)
									{
										var rng = document.createRange();
										rng.selectNode(selectedElm);
									}

									document.execCommand('createLink', false, href);" +
											jsBase +
											@"
									if (!imgSelected && text && anchor)
										anchor.textContent = text;
									else if (imgSelected)
										resetResizeRectOnSelectionChange = true;
									
									setEventsToLink(anchor);

									//set the selection
									var range = document.createRange();
									range.selectNode(anchor);
									range.collapse();
									selection.removeAllRanges();
									selection.addRange(range);
									";

										ExecuteJavaScript(javaScript);

										if (newLineAfter)
											SetSelectedHtml("<br/><br/>");
									}
								}
								else
								{
									// Editing in place updates the text (not for images). An empty
									// href unwraps the anchor, keeping its inner HTML; any other
									// href replaces it.
									javaScript +=
										jsBase +
										@"
									if (anchor) {
										if (!imgSelected)
											anchor.textContent = text;
										if (!href)
										{
											// remove the link
											anchor.outerHTML = anchor.innerHTML;
										}
										else
										{
											anchor.href = href;
										}
									}
									";

									ExecuteJavaScript(javaScript);

									if (newLineAfter)
										SetSelectedHtml("<br/><br/>");
								}
							}
						}));
					}
				});
		}

		public void InsertImageAsLink()
		{
			// Reads the src and alt of the selected image, if any.
			string javascript =
				"if (selectedElm != null && selectedElm.tagName == 'IMG') { selectedElm.src; } else { '' };";
			const string altScript =
				"if (selectedElm != null && selectedElm.tagName == 'IMG') { selectedElm.alt; } else { '' };";

			EvaluateJavaScript(new[] { javascript, altScript },
				message =>
				{
					using (var args = message.Arguments)
					{
						var imageSrc = args.GetString(0) ?? string.Empty;
						var imageAlt = args.GetString(1) ?? string.Empty;
						var imageSelected = false;

						var imageLink = "http://";
                        if (!string.IsNullOrEmpty(imageSrc))
                        {
                            imageLink = imageSrc;
                            imageSelected = true;
                        }
 
						BeginInvoke(new MethodInvoker(() =>
						{
							using (var form = new FormEnterImageAsLink())
							{
								form.HrefLink = imageLink;
								form.AltText = imageAlt;

								if (form.ShowDialog(this) == DialogResult.Yes)
								{
									if (!imageSelected)
									{
										var altText = string.IsNullOrEmpty(form.AltText) ? "" : "alt=\"" + HtmlConversion.HtmlAttributeValueEscape(form.AltText) + "\"";
										SetSelectedHtml(
											$"<IMG src=\"{HtmlConversion.HtmlAttributeValueEscape(form.HrefLink)}\" border=\"0\" {altText}/>");
									}
									else
									{
										javascript = "var newSrc = '" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(form.HrefLink, false) + "';" +
											"var newAlt = '" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(form.AltText, false) +
											"';if (selectedElm != null && selectedElm.tagName == 'IMG') {" +
											"\tselectedElm.src = newSrc; selectedElm.alt = newAlt; };";

										ExecuteJavaScript(javascript);
									}
								}
							}
						}));
					}
				});
		}

		public void RemoveLink()
		{
			const string js =
				@"removeLink();";

			ExecuteJavaScript(js);
		}

		public void ShowImageProperties()
		{
			// Opens the image size dialog from the selected image's values; EnlargeSmaller starts
			// checked when RealSize exceeds OriginalSize in either dimension.
			GetImageAttributes(imageProp => BeginInvoke(new MethodInvoker(() =>
			{
				using (var form = new FormImageProperties()
				{
					ImageWidth = imageProp.RealSize.Width,
					ImageHeight = imageProp.RealSize.Height,
					EnlargeSmaller = imageProp.RealSize.Width > imageProp.OriginalSize.Width ||
									 imageProp.RealSize.Height > imageProp.OriginalSize.Height
				})
				{
					if (form.ShowDialog(this) == DialogResult.OK)
					{
						SetImageSize(new Size(form.ImageWidth, form.ImageHeight), form.PreserveProportions, form.EnlargeSmaller);
					}
				}
			})));
		}

		public void SetImageSrc(string src)
		{
			// Replaces the selected image's source and refreshes its resize rectangle; no image
			// selected means no change.
			string js = "var img = typeof(getImage) != 'undefined' ? getImage() : null; if (img) { img.src = '" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(src, false) +
				"'; updateResizeRect(img); }"
				;

			ExecuteJavaScript(js);
		}

        /// <summary>
        /// The callback writes the source straight into a single-quoted JavaScript string, so what
        /// it appends must already be valid inside that literal.
        /// </summary>
        public void SetImageSrcNoValidation(Action<StringBuilder> srcCallback)
        {
			var sb = StringBuilderCache.Acquire();

			sb.Append("var img = typeof(getImage) != 'undefined' ? getImage() : null; if (img) { img.src = '");
			srcCallback(sb);

			sb.Append("'; updateResizeRect(img); }");

			ExecuteJavaScript(StringBuilderCache.GetStringAndRelease(sb));
		}

		public void SetImageAlt(string alt)
		{
			string js = "var img = typeof(getImage) != 'undefined' ? getImage() : null; if (img) { img.alt = '" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(alt, false) + "'; }";

			ExecuteJavaScript(js);
		}

		/// <summary>
		/// Custom has no size of its own and is rejected. Default passes -1, -1 to the page's
		/// setImageSize; the named sizes pass their bounds.
		/// </summary>
		public void SetImageSize(ImageSize size)
		{
			if (size == ImageSize.Custom)
				throw new ArgumentException();

			if (size == ImageSize.Default)
			{
				const string js = "var img = typeof(getImage) != 'undefined' ? getImage() : null; if (img) setImageSize(img, -1, -1);";
				ExecuteJavaScript(js);
			}
			else
			{
				SetImageSize(imageSizes[size]);
			}
		}

		public void SetImageSize(Size size)
		{
			string js = "var img = typeof(getImage) != 'undefined' ? getImage() : null; if (img) setImageSize(img, " +
				size.Width + ", " + size.Height + ");";

			ExecuteJavaScript(js);
		}

		public void SetImageSize(Size size, bool keepProportions, bool enlargeSmall)
		{
			string js = "var img = typeof(getImage) != 'undefined' ? getImage() : null; if (img) setImageSize(img, " +
				size.Width + ", " + size.Height + ", " + keepProportions.ToString().ToLower() + ", " +
				enlargeSmall.ToString().ToLower() + ");";

			ExecuteJavaScript(js);
		}

		/// <summary>
		/// Each toggle goes through the guarded page wrapper and then raises TextFormatChanged so
		/// toolbars can refresh.
		/// </summary>
		public void FormatBold()
		{
			execCommandText("bold");

			OnTextFormatChanged(EventArgs.Empty);
		}
		public void FormatItalic()
		{
			execCommandText("italic");

			OnTextFormatChanged(EventArgs.Empty);
		}
		public void FormatUnderline()
		{
			execCommandText("underline");

			OnTextFormatChanged(EventArgs.Empty);
		}
		public void FormatStrikeout()
		{
			execCommandText("strikethrough");

			OnTextFormatChanged(EventArgs.Empty);
		}
		public void FormatSubscript()
		{
			execCommandText("subscript");

			OnTextFormatChanged(EventArgs.Empty);
		}
		public void FormatSuperscript()
		{
			execCommandText("superscript");

			OnTextFormatChanged(EventArgs.Empty);
		}

		public void FormatRemove()
		{
			ExecuteJavaScriptWithTest("removeFormatting();");
		}

		public void JustifyLeft()
		{
			execCommand("justifyLeft");
		}
		public void JustifyRight()
		{
			execCommand("justifyRight");
		}
		public void JustifyCenter()
		{
			execCommand("justifyCenter");
		}
		public void JustifyBoth()
		{
			execCommand("justifyFull");
		}
		
		public void InsertOrderedList(string type)
		{
			// A null list type is sent as an empty string.
			ExecuteJavaScriptWithTest("insertOrderedList('" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(type ?? string.Empty, false) + "')");
		}

		public void InsertUnorderedList(string type)
		{
			ExecuteJavaScriptWithTest("insertUnorderedList('" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(type ?? string.Empty, false) + "')");
		}

		public void Outdent()
		{
			execCommand("outdent");
		}
		public void Indent()
		{
			execCommand("indent");
		}

		/// <summary>
		/// Direction changes go through the page's helpers and raise TextFormatChanged, as the
		/// style toggles do.
		/// </summary>
		public void FormatLtR()
		{
			ExecuteJavaScriptWithTest("formatLtr();");

			OnTextFormatChanged(EventArgs.Empty);
		}
		public void FormatRtL()
		{
			ExecuteJavaScriptWithTest("formatRtl();");

			OnTextFormatChanged(EventArgs.Empty);
		}

		/// <summary>
		/// Captures the selection's font and then its colours through two chained asynchronous
		/// queries; painting mode turns on only after both arrive, and the next mouse-up applies
		/// it.
		/// </summary>
		public void PaintFormat()
		{
			GetFontAttributes(prop =>
			{
				GetFontColor((textClr, backClr) =>
				{
					paintFormatInfo = new TextFormatInfo(prop, textClr, backClr);
					formatPainting = true;
				});
			});
		}

		public void SetFont(string fontName)
		{
			// The name is JS-encoded here because execCommandText quotes its data without
			// encoding.
			execCommandText("FontName", JsUtils.JavaScriptStringEncodeNoXmlEmbed(fontName, false));
		}

        public void SetFontSize(HtmlFontSize size)
		{
			execCommandText("FontSize", (int)size);
		}

		public void SetFontSize(float emSize, GraphicsUnit unit)
		{
			// Sends both the nearest HTML size and the exact size and unit. Invariant culture
			// keeps the decimal point, so 10.5 is written as "10.5" in any locale.
			HtmlFontSize size = HtmlFontConversion.FontSizeToHtml(emSize, unit);

			ExecuteJavaScriptWithTest(string.Format(CultureInfo.InvariantCulture, "setFontSize({0}, {1}, '{2}'); ", (int)size, emSize, unit == GraphicsUnit.Pixel ? "px" : "pt"));
		}

		public Color SetFontColor(Color color)
		{
			var strColor = string.Empty;
			// Color.Empty is sent as an empty value; any other colour as its HTML form, such as
			// "#FF0000" or a named colour.
			if (color != Color.Empty)
			{
				strColor = System.Drawing.ColorTranslator.ToHtml(color);
			}

			execCommandText("ForeColor", strColor);

			return color;
		}

		public Color SetHighlightColor(Color color)
		{
			// Color.Empty becomes "transparent", which removes highlighting.
			var strColor = string.Empty;
			if (color != Color.Empty)
			{
				strColor = System.Drawing.ColorTranslator.ToHtml(color);
			}
			else
			{
				strColor = "transparent";
			}

			const string jsFunction =
				@"
				var targetClr =  '{0}';
				var selectionParent = getSelectionParentElement();
				var parentBack = getComputedStyle(selectionParent).getPropertyValue('background-color');

				execCommandText('HiliteColor', targetClr);

				if (selectionParent != document.body && ColorArraysEqual(ColorToColorArray(targetClr), ColorToColorArray(parentBack)))
					execCommandText('HiliteColor', 'transparent');";

			// we use HiliteColor command to background text color
			// but HiliteColor colors the whole text line, therefore we will find if 
			// the color command is not applied on the element with the same
			// background color, and if true, we apply "transparent" HiliteColor
			var javaScript = string.Format(jsFunction, strColor);

			ExecuteJavaScriptWithTest(javaScript);

			return color;
		}

		public void ChangeFontSize(int increment)
		{
			// Steps the HTML font size and clamps it to 1–7: 7 + 1 stays 7, and an unparsed size 0
			// − 1 becomes 1.
			GetFontAttributes(d => SetFontSize((HtmlFontSize)Math.Min(Math.Max((int)d.Size + increment, 1), 7)));
		}

		public void ShowFontDialog()
		{
			// Applies the dialog's choices: toggles and font name are changed only when they
			// differ, and the size is always reapplied.
			GetFontAttributes(font =>
			{
				BeginInvoke(new MethodInvoker(() =>
				{
					using (FormFontAttribute form = new FormFontAttribute())
					{
						form.HtmlFont = font;
						if (form.ShowDialog(this) == DialogResult.OK)
						{
							var newHtmlFont = form.HtmlFont;

							if (font.Bold != newHtmlFont.Bold)
								FormatBold();

							if (font.Italic != newHtmlFont.Italic)
								FormatItalic();

							if (font.Underline != newHtmlFont.Underline)
								FormatUnderline();

							if (font.Strikeout != newHtmlFont.Strikeout)
								FormatStrikeout();

							if (font.Subscript != newHtmlFont.Subscript)
								FormatSubscript();

							if (font.Superscript != newHtmlFont.Superscript)
								FormatSuperscript();

							if (font.Name != newHtmlFont.Name)
								SetFont(newHtmlFont.Name);

							SetFontSize(newHtmlFont.Size);
						}
					}
				}));
			});
		}

		private void cancelPaintFormat()
		{
			// Clears painting state; the PaintFormatCancelled event fires only when painting was
			// actually active.
			if (formatPainting)
			{
				paintFormatInfo = null;

				formatPainting = false;

				if (PaintFormatCancelled != null)
					PaintFormatCancelled(this, EventArgs.Empty);
			}
		}

		private string encodePath(string path)
		{
			// EscapeUriString leaves '#' as is, so it is escaped separately to keep it from
			// starting a URL fragment: "C:/a#1.png" becomes "C:/a%231.png".
			return Uri.EscapeUriString(path).Replace("#", "%23");
		}

        private void CreateInsertImageHtml(StringBuilder sb, string location)
		{
			Image img = null;
			Size size = Size.Empty;
			if (InsertImagesAsBase64Encoded)
			{
				if (!File.Exists(location))
					return;

				if (!IsSvgImage(location))
				{
					long fileLength = 0;

                    try
					{
						fileLength = new FileInfo(location).Length;

                        // do not dispose here, used below to give browser size
                        img = Image.FromFile(location);
					}
                    catch (Exception ex)
                    {
                        // An out-of-memory load requests a one-time large object heap compaction,
                        // then shows a generic unknown-image message instead.
                        if (ex is OutOfMemoryException)
                        {
                            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                            GC.Collect();
                            ex = new Exception(String.Format(HtmlEditorControl.Resources.htmleditorcontrol_base.UnknownImage, location));
                        }

                        MailClient.Common.UI.MessageBox.Show(ex.Message, HtmlEditorControl.Resources.htmleditorcontrol_base.ImageError, MessageBoxButtons.OK,
								MessageBoxIcon.Error);
						return;
					}

					sb.Append("<img src=\"");
					ImageExtensions.GetBase64EncodedImageSource(sb, img, location, fileLength);
				}
				else
				{
					try
					{
						using (Stream stream = File.OpenRead(location))
						{
							sb.Append("<img src=\"");
							ImageExtensions.GetBase64EncodedSvgSource(sb, stream);
						}
					}
					catch (Exception ex)
					{
						MailClient.Common.UI.MessageBox.Show(ex.Message, HtmlEditorControl.Resources.htmleditorcontrol_base.ImageError, MessageBoxButtons.OK,
							MessageBoxIcon.Error);
						return;
					}

				}				 				
			}
			else
			{
				sb.Append("<img src=\"file://");
				sb.Append(encodePath(location.Replace("\\", "/")));
			}

			// SVGs take the bound directly. Raster images are fitted into the bound using their
			// EXIF-rotated size. A fitted size equal to the natural size writes no dimensions, and
			// a failure here also leaves them out.
			if(defaultImageInsertSize != ImageSize.Custom && defaultImageInsertSize != ImageSize.Default)
			{
				if (IsSvgImage(location))
				{
					size = imageSizes[defaultImageInsertSize];
				}
				else
				{
					try
					{
						if (img == null)
						{
							img = Image.FromFile(location);
						}
						// determine image size, we will set our own size for the image in an editor
						var scaledSize = CommonPaintUtils.GetScaledImageSize(CommonPaintUtils.GetImageSizeWithExifRotation(img), imageSizes[defaultImageInsertSize]);
						if (scaledSize != img.Size)
						{
							size = scaledSize;
						}
					}
					catch { }
				}
			}

			if (img != null)
			{
				img.Dispose();
			}

			// Closes the src attribute opened in either branch above, adding dimensions when a
			// size was chosen.
			if (!size.IsEmpty)
			{
				sb.Append("\" border=\"0\" width=\"");
				sb.Append(size.Width);
				sb.Append("\" height=\"");
				sb.Append(size.Height);
				sb.Append("\"/>");
			}
			else
			{
				sb.Append("\" border=\"0\" />");
			}
		}

		/// <summary>
		/// Counts keys currently down, ignoring every Shift and Ctrl variant. A byte with its high
		/// bit 0x80 set in the 256-entry keyboard state is a pressed key. Zero means only the
		/// modifiers are held.
		/// </summary>
		private int countPressedKeysWithoutCtrlShift()
		{
			var keys = new byte[256];
			// get keystate
			Win32.GetKeyboardState(keys);
			// clear down state for relevant keys
			keys[(int)Keys.ShiftKey] = 0;
			keys[(int)Keys.ControlKey] = 0;
			keys[(int)Keys.LShiftKey] = 0;
			keys[(int)Keys.RShiftKey] = 0;
			keys[(int)Keys.LControlKey] = 0;
			keys[(int)Keys.RControlKey] = 0;

			// count the number of pressed keys
			return (from kk in keys where ((kk & 0x80) == 0x80) select kk).Count();
		}

		/// <summary>
		/// Inserts the picked symbol: it deletes the selection, switches to the picker's font when
		/// it differs from the current one, then inserts the symbol as text.
		/// </summary>
		private void FormInsertSymbol_SymbolSelected(object sender, FormInsertSymbol.SymbolSelectedEventArgs e)
		{
			FormInsertSymbol form = sender as FormInsertSymbol;
			if (form == null) return;

			FontFamily fontFamily = form.FontFamily;
			if (fontFamily == null) return;

			GetFontAttributes(font =>
			{
				SetSelectedText("");	// remove selection
				var fontName = fontFamily.Name;
				if (!font.Name.Equals(fontName, StringComparison.CurrentCultureIgnoreCase))
				{
					ExecuteJavaScript("document.execCommand('FontName', false, '" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(fontName, false) + "');");
				}
				ExecuteJavaScript("document.execCommand('InsertText', false, '" + JsUtils.JavaScriptStringEncodeNoXmlEmbed(e.SelectedSymbol, false) + "');");
			});
		}

		/// <summary>
		/// Disposes the closed picker and clears the field so the next InsertSymbol creates a fresh
		/// one.
		/// </summary>
		private void InsertSymbolForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			insertSymbolForm?.Dispose();
			insertSymbolForm = null;
		}

		/// <summary>
		/// Immutable snapshot of font, text colour and highlight taken by PaintFormat.
		/// </summary>
		private class TextFormatInfo
		{
			private HtmlFontProperty fontStyle;
			private Color textColor;
			private Color backColor;

			public HtmlFontProperty FontStyle { get { return fontStyle; } }
			public Color TextColor { get { return textColor; } }
			public Color BackColor { get { return backColor; } }

			public TextFormatInfo(HtmlFontProperty fontStyle, Color textColor, Color backColor)
			{
				this.fontStyle = fontStyle;
				this.textColor = textColor;
				this.backColor = backColor;
			}
		}

		/// <summary>
		/// Converts the page's left/top/right/bottom values to a Rectangle, truncating each: left
		/// 10.7 and right 50.2 give x 10 and width 40.
		/// </summary>
		private Rectangle GetRectFromJSRect(CefDictionaryValue rectDictionary)
		{
			var x1 = (int)rectDictionary.GetDouble("left");
			var y1 = (int)rectDictionary.GetDouble("top");
			var x2 = (int)rectDictionary.GetDouble("right");
			var y2 = (int)rectDictionary.GetDouble("bottom");
			return new Rectangle(x1, y1, x2 - x1, y2 - y1);
		}

		/// <summary>
		/// Runs the script only when the injected scripts have defined isLoaded, so commands issued
		/// before init are skipped. The braces are doubled for string.Format.
		/// </summary>
		private void ExecuteJavaScriptWithTest(string javaScript)
		{
			ExecuteJavaScript(string.Format("if (typeof(isLoaded) !== 'undefined') {{ {0} }}", javaScript));
		}

		#endregion
	}
}
