/*
 * Renders the markup of one control, taken from a page's source file, as syntax-coloured HTML, and
 * also wraps a native token handle and lists a type's described properties. GetControlMarking maps
 * the page path, reads the file and finds the control's markup with a regex, optionally narrowed
 * to one ID. It strips server code blocks and wraps the markup in a namespaced root so XmlReader
 * can read it. It then walks the nodes and emits coloured paragraphs, either in a plain box or as
 * a collapsible tree driven by an inline script. Any failure along the way becomes an error
 * paragraph instead of an exception.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Xml;
using System.Web;
using System.Web.UI;
using System.Web.Hosting;
using System.ComponentModel;
using System.Security.Cryptography;
using HttpCommander;
using System.Security.AccessControl;

namespace HttpCommander
{
    /// <summary>
    /// Owns a native token handle: it closes the handle at most once, on Dispose or on
    /// finalization, and builds identities from it until then.
    /// </summary>
    class GlobalCacheTokenItem : IDisposable
    {
        /// <summary>
        /// Guards the handle so closing it and reading Identity cannot overlap.
        /// </summary>
        private Object syncRoot = new Object();
        private IntPtr token;
        private bool isDisposed = false;

        internal GlobalCacheTokenItem(IntPtr token)
        {
            this.token = token;
        }

        /// <summary>
        /// Closes the handle when Dispose was never called.
        /// </summary>
        ~GlobalCacheTokenItem()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Once isDisposed is set, later calls do nothing; the finalizer path closes the handle
        /// without taking the lock.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed == false)
            {
                if (disposing)
                {
                    lock (syncRoot)
                    {
                        CloseHandle();
                    }
                }
                else
                {
                    CloseHandle();
                }
            }
            isDisposed = true;
        }

        private void CloseHandle()
        {
            // Zeroing the handle after closing lets Identity report null instead of using a closed
            // handle.
            if (token != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(token);
                token = IntPtr.Zero;
            }
        }

        internal WindowsIdentity Identity
        {
            get
            {
                lock (syncRoot)
                {
                    if (token == IntPtr.Zero)
                        return null;
                    // A new identity is built on each read while the handle is still open.
                    return new WindowsIdentity(token, "");
                }
            }
        }
    }


    public static class HttpCommanderControlParser
    {
        #region Settings of style

        /// <summary>
        /// Path prefix put before every image name in the CSS, so that "img/" yields
        /// "img/line.gif"; null reads back as empty.
        /// </summary>
        static private string imagesPathPrefix = String.Empty;
        public static string ImagesPathPrefix
        {
            get
            {
                return imagesPathPrefix ?? String.Empty;
            }
            set
            {
                imagesPathPrefix = value;
            }
        }

        static readonly string controlClassName = typeof(HttpCommanderControl).Name;

        /// <summary>
        /// Namespace bound to the control's tag prefix in the wrapper root; the same value is used
        /// to find the control element while reading.
        /// </summary>
        static readonly string tagPrefixUri = "http://localhost";

        /// <summary>
        /// Doubled braces survive String.Format as literal CSS braces; each {0} receives
        /// ImagesPathPrefix.
        /// </summary>
        static readonly string cssRulesTemplate = Environment.NewLine +
@"<style type=""text/css"">.box-marking-control,.tree-marking-control{{white-space:nowrap;font-family:Consolas,'Courier New';font-size:10pt;color:black;background-color:white;margin:0;padding:0}}.tree-marking-control{{background-image:url({0}line.gif);background-repeat:repeat-y;background-position:left}}.box-marking-control p{{margin:0;padding:0}}.tree-marking-control p{{margin:0px 0px 1px 0px;padding:0}}.toggle-marking-minus,.toggle-marking-plus,.toggle-marking-empty,.toggle-marking-plus-first,.toggle-marking-minus-first{{background-position:center;background-repeat:no-repeat;padding:0;margin:0}}.toggle-marking-minus{{background-image:url({0}minus.gif);cursor:pointer}}.toggle-marking-plus,.toggle-marking-plus-first{{background-image:url({0}plus.gif);cursor:pointer}}.toggle-marking-plus-first{{background-color:white}}.toggle-marking-minus-first{{background-image:url({0}firstminus.gif);cursor:pointer}}.toggle-marking-empty-end{{background-image:url({0}endline.gif);background-position:left bottom;background-repeat:no-repeat}}</style>";

        /// <summary>
        /// Toggle script: it finds the nearest enclosing div of the clicked span, shows that div's
        /// next element sibling (plus) or previous one (minus), and hides the enclosing div.
        /// </summary>
        static readonly string jsToggle = Environment.NewLine +
		"\t<script type=\"text/javascript\">function toggleNodeControl(d,a){a=a||false;var c=(function(g){for(var f='tagName';(g=(g||{}).parentNode)&&g[f]&&g[f].toLowerCase()!='div';){}return g})(d);if(c){var b=(function(g,f){for(var e=f?'nextSibling':'previousSibling';(g=g[e])&&g.nodeType!==1;){}return g&&g.nodeType===1?g:undefined})(c,a);if(b){b.style.display='';c.style.display='none'}}}</script>";

        static readonly string startTreeMarkingControl = Environment.NewLine +
            "<div class=\"tree-marking-control\">";

        static readonly string startBoxMarkingControl = Environment.NewLine +
            "<div class=\"box-marking-control\">";

        static readonly string endMarkingControl = Environment.NewLine + "</div>";

        /// <summary>
        /// Plus spans expand, so their click shows the following sibling div.
        /// </summary>
        static readonly string spanPlus =
            "<span class=\"toggle-marking-plus\" onclick=\"toggleNodeControl(this,true)\">&nbsp;&nbsp;</span>";
        static readonly string spanPlusFirst =
            "<span class=\"toggle-marking-plus-first\" onclick=\"toggleNodeControl(this,true)\">&nbsp;&nbsp;</span>";

        /// <summary>
        /// Minus spans collapse, so their click shows the preceding sibling div.
        /// </summary>
        static readonly string spanMinus =
            "<span class=\"toggle-marking-minus\" onclick=\"toggleNodeControl(this,false)\">&nbsp;&nbsp;</span>";
        static readonly string spanMinusFirst =
            "<span class=\"toggle-marking-minus-first\" onclick=\"toggleNodeControl(this,false)\">&nbsp;&nbsp;</span>";

        static readonly string spanEmpty =
            "<span class=\"toggle-marking-empty\">&nbsp;&nbsp;</span>";

        static readonly string spanEmptyEnd =
            "<span class=\"toggle-marking-empty-end\">&nbsp;&nbsp;</span>";

        /// <summary>
        /// {0} is the prefix including its colon and {1} the element name; both appear in the
        /// opening and the closing tag.
        /// </summary>
        static readonly string collapsedNode =
            "<span style=\"border: 1px solid #A5A5A5; color: #A5A5A5;\">&lt;{0}{1}&gt;...&lt;/{0}{1}&gt;</span>";

        static readonly string startHiddenDiv = "\t<div style=\"display: none;\">";

        static readonly string divStart = "\t<div>";

        static readonly string divEnd = "\t</div>";

        /// <summary>
        /// One visible indentation level; tabs emitted by GetTabs only indent the HTML source.
        /// </summary>
        static readonly string tab = "&nbsp;&nbsp;&nbsp;";

        static readonly string blueText = "<span style=\"color: blue;\">{0}</span>";

        static readonly string maroonText = "<span style=\"color: maroon;\">{0}</span>";

        static readonly string pStart = "\t<p>";

        static readonly string pEnd = "</p>";

        static readonly string nameValue =
            "<span style=\"color: red;\">{0}</span>" +
            "<span style=\"color: blue;\">=&quot;{1}&quot;</span>";

        static readonly string listItem = "<li><span class=\"property\">{0}</span> {1}</li>";

        static readonly string tableRow =
            "<tr><td width=\"200\"><span class=\"property\">{0}</span></td>" +
                 "<td>{1}</td>" +
                 "<td width=\"150\" class=\"default-value\">{2}</td></tr>";

        static readonly string startTable = "<table width=\"100%\"" +
            " border=\"1\" cellspacing=\"0\" cellpadding=\"5\">" +
            "<thead><tr><th><b>Name</b></th><th><b>Description</b></th>" +
            "<th><b>Default value</b></th></tr></thead><tbody>";

        static readonly string endTable = "</tbody></table>";

        static readonly string strVar = "<span style=\"color: #a31515;\">&quot;{0}&quot;</span>";

        static readonly string xmlTemplate = "<root xmlns:{0}=\"{1}\">{2}</root>";

        static readonly string comment = "<span style=\"color: green;\">&lt;!--{0}--&gt;</span>";

        static readonly string errorTemplate =
            "<p style=\"margin: 0px; background-color: black;\">{0}" +
                "<span style=\"color: yellow; font-weight: bold;\">{1}{2}</span></p>";

        /// <summary>
        /// Requires ID="value" or ID='value' with the same quote on both sides, followed by at
        /// least one more character.
        /// </summary>
        static readonly string controlIDPattern = @"ID\s*=\s*(?<quot>\""|')" + "{0}" + @"(\k<quot>).+?";

        /// <summary>
        /// The backreference makes the closing tag use the same prefix as the opening tag; {0} is
        /// filled with the ID pattern or left empty.
        /// </summary>
        static readonly string controlPattern = @"<(?<prefix>[^<>:]+?):" + controlClassName +
            @".+?" + "{0}" + @"</(\k<prefix>):" + controlClassName + @"\s*>";

        /// <summary>
        /// Lazy and single-line, so each server block is removed separately, even when it spans
        /// lines.
        /// </summary>
        static readonly Regex aspTagsRegex = new Regex(@"<%.*?%>",
            RegexOptions.Singleline | RegexOptions.Compiled);

        #endregion


        #region Public members

        /// <summary>
        /// Gets formated markup of FileManagerControl for current request.
        /// </summary>
        /// 
        public static string GetControlMarking(string controlID, TypesDisplayMarking viewMode)
        {
            // Uses the app-relative path of the page currently executing, so a page can show its
            // own control markup.
            try
            {
                return GetControlMarking(HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath,
                    controlID, viewMode);
            }
            catch (Exception ex)
            {
                // Also catches failures such as a missing current context.
                return GetError("Error in current request: ", ex.Message,
                    !(viewMode == TypesDisplayMarking.Default));
            }

        }

        /// <summary>
        /// Gets formated markup of FileManagerControl for current request.
        /// </summary>
        /// 
        public static string GetControlMarking(TypesDisplayMarking viewMode)
        {
            // A null ID matches the first control on the page, whatever its ID.
            return GetControlMarking(null, viewMode);
        }

        /// <summary>
        /// Gets formated markup of FileManagerControl for current request.
        /// </summary>
        /// 
        public static string GetControlMarking(string controlID)
        {
            return GetControlMarking(controlID, TypesDisplayMarking.Default);
        }

        /// <summary>
        /// Gets formated markup of FileManagerControl for current request.
        /// </summary>
        /// 
        public static string GetControlMarking()
        {
            return GetControlMarking(null);
        }

        /// <summary>
        /// Gets formated markup of FileManagerControl for the page.
        /// </summary>
        /// 
        public static string GetControlMarking(string virtPagePath,
            string controlID, TypesDisplayMarking viewMode)
        {

            // Any mode other than Default renders the collapsible tree.
            bool asTree = (viewMode == TypesDisplayMarking.Default ? false : true);

            if (String.IsNullOrEmpty(virtPagePath))
            {
                return GetError("Error: ", "the page isn't specified.", asTree);
            }

            #region Loading the page

            string pageText = String.Empty;
            string physPagePath;

            // Getting path to page

            try
            {
                // Leading '~' and '/' are trimmed and "~/" is put back, so "~/a.aspx", "/a.aspx"
                // and "a.aspx" all map to the same file.
                physPagePath = HostingEnvironment.MapPath("~/" + virtPagePath.TrimStart(new[] { '~', '/' }));

                if (!File.Exists(physPagePath))
                {
                    // A missing page yields empty output, not an error.
                    return String.Empty;
                }
            }
            catch (Exception ex)
            {
                return GetError("Error reading page: ", ex.Message, asTree);
            }

            // Loading content of page to pageText

            try
            {
                pageText = File.ReadAllText(physPagePath);
            }
            catch (Exception ex)
            {
                return GetError("Error reading page: ", ex.Message, asTree);
            }

            #endregion


            #region Matching FileManagerControl (only first)

            string matchedControl = null;
            string prefixOfControl = "GalriTor";

            try
            {
                // A null, empty or whitespace ID adds no ID condition; otherwise the trimmed ID is
                // placed into the ID pattern.
                string controlIDExpr =
                    controlID != null && (controlID = controlID.Trim()).Length > 0 ?
                    String.Format(controlIDPattern, controlID) : String.Empty;

                string mainExpr = String.Format(controlPattern, controlIDExpr);

                var rx = new Regex(mainExpr, RegexOptions.Singleline | RegexOptions.IgnoreCase);

                Match match = rx.Match(pageText);

                // Each further search starts just past the current opening tag and runs inside the
                // matched text, so the match shrinks to the last opening tag that still fits. For
                // example, in two sibling controls where the second has the wanted ID, the lazy
                // match can start at the first tag and run to the second closing tag; the next
                // search finds the second control alone.
                while (match.Success)
                {
                    prefixOfControl = match.Groups["prefix"].Value;
                    matchedControl = match.Value;
                    // The offset skips '<', the prefix, ':', the class name and one more
                    // character, so the same opening tag cannot match again.
                    match = rx.Match(matchedControl, prefixOfControl.Length + controlClassName.Length + 3);
                }
            }
            catch (Exception ex)
            {
                return GetError("Error matching control: ", ex.Message, asTree);
            }

            if (String.IsNullOrEmpty(matchedControl))
            {
                return String.Empty;
            }

            #endregion


            #region Parsing

            // Server code blocks are not well-formed XML, so they are removed before parsing.
            matchedControl = aspTagsRegex.Replace(matchedControl, String.Empty);

            StringBuilder parsingResult;
            XmlReaderSettings settings;
            XmlReader reader = null;
            bool isEmptyElement; int depth; string property; bool firstProperty; String tabs, tabsProperty;

            try
            {
                parsingResult = new StringBuilder();

                // Styles are emitted in both modes; the toggle script only in tree mode.
                parsingResult.Append(String.Format(cssRulesTemplate, ImagesPathPrefix));

                if (asTree) { parsingResult.Append(startTreeMarkingControl); parsingResult.Append(jsToggle); }
                else parsingResult.Append(startBoxMarkingControl);

                settings = new XmlReaderSettings();
                settings.IgnoreComments = false;
                settings.IgnoreProcessingInstructions = true;
                settings.IgnoreWhitespace = true;
                settings.ValidationType = ValidationType.None;
                settings.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;

                // The root declares the captured prefix so prefixed element names resolve; the
                // root itself sits at depth 0.
                reader = XmlReader.Create(
                    new StringReader(String.Format(xmlTemplate, prefixOfControl, tagPrefixUri, matchedControl)),
                    settings);

                // do-while handles the control element the reader is already on before moving to
                // the next node.
                if (reader.ReadToFollowing(controlClassName, tagPrefixUri))
                {
                    do
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Comment:
                                parsingResult.Append(
                                    GetComment(reader.Value, reader.Depth - 1, asTree));
                                break;

                            case XmlNodeType.Element:
                                // Saved before moving to attributes, because on an attribute node
                                // the reader reports a deeper Depth and IsEmptyElement as false.
                                isEmptyElement = reader.IsEmptyElement; depth = reader.Depth;

                                // Each non-empty element gets a one-line collapsed form plus an
                                // expanded form. In ExpandedOnlyRoot mode, elements below the
                                // control start collapsed; in any other tree mode they start
                                // expanded.
                                if (asTree && !reader.IsEmptyElement)
                                {
                                    parsingResult.Append(
                                        GetCollapsedElement(reader.Prefix, reader.LocalName,
                                        depth - 1, (depth > 1 && viewMode == TypesDisplayMarking.ExpandedOnlyRoot)));
                                }

                                // Leaves the paragraph open so attributes and the closing bracket
                                // can follow on the same line.
                                parsingResult.Append(
                                    GetStartElement(reader.Prefix, reader.LocalName,
                                    depth - 1, asTree, reader.IsEmptyElement));

                                if (reader.HasAttributes)
                                {
                                    reader.MoveToFirstAttribute();

                                    property = GetProperty(reader.Name, reader.Value);
                                    // Attribute lines are indented one level deeper than their
                                    // element, which uses Tab(depth - 1).
                                    firstProperty = true; tabs = Tab(depth); tabsProperty = GetTabs(asTree ? depth + 1 : depth);

                                    // With two or more attributes, the first one is written when
                                    // the second is found, then each one goes on its own line. For
                                    // a and b: the element line closes, a gets a line, then b gets
                                    // a line.
                                    while (reader.MoveToNextAttribute())
                                    {
                                        if (firstProperty) // only for first property
                                        {
                                            parsingResult.Append(pEnd); parsingResult.Append(tabsProperty);
                                            parsingResult.Append(pStart);
                                            if (asTree) parsingResult.Append(spanEmpty);
                                            parsingResult.Append(tabs);
                                            parsingResult.Append(property);
                                            firstProperty = false;
                                        }

                                        parsingResult.Append(pEnd); parsingResult.Append(tabsProperty);
                                        parsingResult.Append(pStart);

                                        if (asTree) parsingResult.Append(spanEmpty);
                                        parsingResult.Append(tabs);
                                        parsingResult.Append(GetProperty(reader.Name, reader.Value));
                                    }

                                    // With a single attribute, it stays inline after the element
                                    // name.
                                    if (firstProperty)  // if just one property
                                    {
                                        parsingResult.Append(" ");
                                        parsingResult.Append(property);
                                    }

                                }

                                // Closes the last open paragraph, whether it belongs to the
                                // element itself or to its last attribute.
                                parsingResult.Append(GetBlue(isEmptyElement ? " />" : ">"));
                                parsingResult.Append(pEnd);

                                break;

                            case XmlNodeType.EndElement:
                                parsingResult.Append(
                                    GetEndElement(reader.Prefix, reader.LocalName, reader.Depth - 1, asTree));

                                // Stops at the first closing tag whose local name matches the
                                // control, case-insensitively, and ignores the rest of the text.
                                if (String.Compare(controlClassName, reader.LocalName, true) == 0)
                                {
                                    parsingResult.Append(endMarkingControl);

                                    return parsingResult.ToString();
                                }
                                break;
                        }

                    }
                    while (reader.Read());
                }

                // Reached when the control element is not found or the reader runs out first;
                // returns whatever has been built so far.
                return parsingResult.ToString();
            }
            catch (Exception ex)
            {
                return GetError("Error parsing: ", ex.Message, asTree);
            }
            finally
            {
                // Runs on every return path, including the early return inside the loop.
                if (reader != null)
                    ((IDisposable)reader).Dispose();
            }

            #endregion
        }

        #endregion


        #region Private members

        

        /// <summary>
        /// Returns n-times "&nbsp;".
        /// </summary>
        static private string Tab(int count)
        {
            // Tab(2) yields six non-breaking spaces.
            var sb = new StringBuilder();

            for (int i = 0; i < count; i++)
            {
                sb.Append(tab);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns input data in blue.
        /// </summary>
        static private string GetBlue(string input)
        {
            return String.Format(blueText, HttpUtility.HtmlEncode(input ?? String.Empty));
        }

        /// <summary>
        /// Returns input data in maroon text.
        /// </summary>
        static private string GetMaroon(string input)
        {
            return String.Format(maroonText, HttpUtility.HtmlEncode(input ?? String.Empty));
        }

        /// <summary>
        /// Returns formated property.
        /// </summary>
        static private string GetProperty(string name, string value)
        {
            string _name = HttpUtility.HtmlEncode(name ?? String.Empty);
            string _value = HttpUtility.HtmlEncode(value ?? String.Empty);

            return String.Format(nameValue,
                HttpUtility.HtmlEncode(_name),
                HttpUtility.HtmlEncode(_value));
        }

        /// <summary>
        /// Returns formated string.
        /// </summary>
        static private string GetStrVar(string input)
        {
            return String.Format(strVar, HttpUtility.HtmlEncode(input ?? String.Empty));
        }

        /// <summary>
        /// Returns line return with tabs in current depth.
        /// </summary>
        static private string GetTabs(int depth)
        {
            // Only shapes the HTML source; for example, depth 2 gives a newline and two tab
            // characters.
            return Environment.NewLine + new string('\t', depth);
        }

        /// <summary>
        /// Returns formated comment.
        /// </summary>
        static private string GetComment(string input, int depth, bool asTree)
        {
            // In tree mode, an empty toggle span keeps the comment aligned with the element lines
            // that carry toggles.
            return String.Format("{0}{1}{2}{3}{4}{5}",
                GetTabs(asTree ? depth + 1 : depth),
                pStart, (asTree ? spanEmpty : String.Empty), Tab(depth),
                String.Format(comment, HttpUtility.HtmlEncode(input ?? String.Empty)), pEnd);
        }

        /// <summary>
        /// Returns formated end element.
        /// </summary>
        static private string GetEndElement(string prefix, string name, int depth, bool asTree)
        {
            // The prefix becomes a maroon prefix and a blue colon, or nothing when there is no
            // prefix.
            prefix = (String.IsNullOrEmpty(prefix) ? String.Empty : GetMaroon(prefix) + GetBlue(":"));

            // In tree mode, the trailing divEnd closes the expanded div opened by
            // GetCollapsedElement for this element. Empty elements report no end node and open no
            // such div.
            return String.Format("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}",
                GetTabs(asTree ? depth + 1 : depth), pStart, (asTree ? spanEmptyEnd : String.Empty), Tab(depth),
                GetBlue("</"), prefix, GetMaroon(name), GetBlue(">"), pEnd,
                (asTree ? GetTabs(depth) + divEnd : String.Empty));
        }

        /// <summary>
        /// Returns formated tag.
        /// </summary>
        static private string GetStartElement(string prefix, string name, int depth, bool asTree, bool isEmpty)
        {
            prefix = (String.IsNullOrEmpty(prefix) ? String.Empty : GetMaroon(prefix) + GetBlue(":"));
            string span = String.Empty;

            if (asTree)
            {
                // Empty elements get no toggle, the control element (depth 0) gets the first-level
                // minus, and deeper elements get the ordinary minus.
                span = isEmpty ? spanEmpty : (depth < 1 ? spanMinusFirst : spanMinus);
            }

            return String.Format("{0}{1}{2}{3}{4}{5}{6}",
                GetTabs(asTree ? depth + 1 : depth), pStart, span, Tab(depth),
                GetBlue("<"), prefix, GetMaroon(name));
        }

        /// <summary>
        /// Returns formated tag with collapsed content.
        /// </summary>
        static private string GetCollapsedElement(string prefix, string name, int depth, bool hidden)
        {
            // Unlike the start and end tags, the collapsed form shows the prefix as plain encoded
            // text, with its colon included.
            prefix = HttpUtility.HtmlEncode(String.IsNullOrEmpty(prefix) ? String.Empty : (prefix + ":"));
            string tabs = GetTabs(depth);

            // Writes the collapsed div with its plus line, closes it, then opens the expanded div
            // left for GetEndElement to close. When hidden, the collapsed div is visible and the
            // expanded one starts hidden; otherwise the reverse.
            return String.Format("{0}{1}{2}{3}{4}{5}{6}{7}{0}{8}{0}{9}",
                tabs, (hidden ? divStart : startHiddenDiv), GetTabs(depth + 1),
                pStart, (depth < 1 ? spanPlusFirst : spanPlus), Tab(depth),
                String.Format(collapsedNode, prefix, HttpUtility.HtmlEncode(name ?? String.Empty)),
                pEnd, divEnd, (hidden ? startHiddenDiv : divStart));
        }

        /// <summary>
        /// Returns formated error.
        /// </summary>
        static private string GetError(string name, string message, bool asTree)
        {
            // In tree mode, a leading empty toggle span lines the error up with tree lines.
            return String.Format(errorTemplate, (asTree ? spanEmpty : String.Empty),
                HttpUtility.HtmlEncode(name ?? String.Empty),
                HttpUtility.HtmlEncode(message ?? String.Empty));
        }

        /// <summary>
        /// Gets name, description and default values of public properties in type and returns them as rows in table.
        /// </summary>
        static private string GetTableProperties(Type type)
        {
            var str = new StringBuilder();
            str.Append(startTable);

            // Only public instance properties declared on the type itself are listed; inherited
            // ones are not.
            var flags = BindingFlags.DeclaredOnly | BindingFlags.Instance
                | BindingFlags.Public | BindingFlags.GetProperty;

            foreach (PropertyInfo p in type.GetProperties(flags))
            {
                var dec = p.GetCustomAttributes(typeof(DescriptionAttribute), false);

                // Properties without a Description are left out of the table.
                if (dec == null || dec.Length == 0)// if without description-attribute
                {
                    continue;
                }

                // A non-breaking space keeps the default-value cell from being empty when there is
                // no default or it is null.
                var defVal = "&nbsp;";
                var def = p.GetCustomAttributes(typeof(DefaultValueAttribute), false);

                if (def != null && def.Length != 0) // if there is default attribute
                {
                    var defaultObj = ((DefaultValueAttribute)def[0]).Value;

                    if (defaultObj != null)
                    {
                        defVal = defaultObj.ToString();

                        // Booleans appear in lower case and in blue ("True" becomes "true"),
                        // strings are quoted, and other values use their ToString text.
                        if (defaultObj is Boolean)
                        {
                            defVal = GetBlue(defVal.ToLower());
                        }
                        else if (defaultObj is String)
                        {
                            defVal = GetStrVar(defVal);
                        }
                    }
                }

                str.Append(String.Format(tableRow,
                    HttpUtility.HtmlEncode(p.Name),
                    HttpUtility.HtmlEncode(((DescriptionAttribute)dec[0]).Description),
                    defVal));
            }

            str.Append(endTable);

            return str.ToString();
        }

        /// <summary>
        /// Gets name, description of public properties in type and returns them as list.
        /// </summary>
        static private string GetListProperties(Type type)
        {
            StringBuilder str = new StringBuilder();
            str.Append("<ul>");

            // Same filter as the table, but each item shows only the name and the description.
            var flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty;

            foreach (PropertyInfo p in type.GetProperties(flags))
            {
                var dec = p.GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (dec == null || dec.Length == 0) // if without description-attribute
                {
                    continue;
                }

                str.Append(String.Format(listItem, p.Name,
                    HttpUtility.HtmlEncode(((DescriptionAttribute)dec[0]).Description)));
            }

            str.Append("</ul>");

            return str.ToString();
        }

        /// <summary>
        /// Returns a series of table rows or a series of list items depending on the view-type parameter.
        /// </summary>
        static public string GetProperties(Type type, TypesDisplayProperties viewType)
        {
            switch (viewType)
            {
                case TypesDisplayProperties.Table:
                    return GetTableProperties(type);

                case TypesDisplayProperties.List:
                    return GetListProperties(type);

                // Any other view type yields an empty string.
                default:
                    return String.Empty;
            }
        }

        #endregion
    }
}
