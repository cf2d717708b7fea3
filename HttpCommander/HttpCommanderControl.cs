/*
 * Renders an embeddable file-manager widget as an ASP.NET server control, choosing a desktop,
 * Sencha Touch or jQuery Mobile interface per request. OnInit copies settings, language, the
 * account manager and folders into the shared Utils state and picks the interface. OnPreRender
 * tries to register CSS and header scripts in the page head. RenderControl writes inline whatever
 * could not be registered there, then the loading mask, the client scripts and an init call. A
 * request-scoped dictionary of per-page flags lets several instances on one page emit shared CSS,
 * scripts and images only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using System.ComponentModel;
using System.Web.UI;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Text;
using Ext.Direct;
using System.Security.Cryptography;
using System.Web.Hosting;
using System.Web.UI.HtmlControls;
using System.Net.Security;
using System.Xml.XPath;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Diagnostics.Eventing.Reader;
using System.Web.Configuration;

namespace HttpCommander
{
    /// <summary>
    /// ParseChildren(true) with PersistChildren(false) makes nested markup set the Folders and
    /// HttpCommanderSettings inner properties rather than become child controls.
    /// </summary>
    [ToolboxItem("HttpCommander"),
     DefaultProperty("ID"),
     PersistChildren(false),
     DefaultEvent("OnLoad"),
     ToolboxData("<{0}:HttpCommanderControl runat=\"server\" ></{0}:HttpCommanderControl>"),
     ParseChildren(true)
    ]
    public sealed class HttpCommanderControl : Control
    {
        /// <summary>
        /// Client-side base path to the widget's files, taken from Utils.VirtualClientPath in
        /// OnPreRender; it stays empty if OnPreRender does not run, and every emitted URL is
        /// prefixed with it.
        /// </summary>
        private string relPath = string.Empty;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
        Category("Behavior"), Browsable(false), DefaultValue(false), Themeable(false)]
        public override bool EnableViewState
        {
            get { return base.EnableViewState; }
            set { base.EnableViewState = value; }
        }

        [Bindable(true), DefaultValue(true), Description("Specifies, if the control is rendered to a web page (defaults to: true)."), Category("Behavior")]
        public override bool Visible
        {
            get { return base.Visible; }
            set { base.Visible = value; }
        }

        /// <summary>
        /// The description's "ignored if ResizeToScreen" holds because RenderControl writes the
        /// sized inner div only when ResizeToScreen is false.
        /// </summary>
        [Category("Layout"), Description("The width of the control in pixels (defaults to: 800, ignored if ResizeToScreen is true). If value is less than 300, will be set 300."), DefaultValue(800),]
        public int Width
        {
            get { return width; }
            // Clamps to minWidth, so a markup value of 250 is stored as 300 while 1024 is kept as
            // is.
            set { width = value < minWidth ? minWidth : value; }
        }

        [Category("Layout"), Description("The height of the control in pixels (defaults to: 600, ignored if ResizeToScreen is true). If value is less than 200, will be set 200."), DefaultValue(600),]
        public int Height
        {
            get { return height; }
            // Same clamp against minHeight: 150 becomes 200.
            set { height = value < minHeight ? minHeight : value; }
        }

        [DefaultValue(false), Description("If true, stretch the control to the whole page. When this property is set, properties Width, Height, Resizable, Draggable, Modal, ShowOnLoad and ShowHideIcon are ignored. (Defaults to: false)."), Category("Layout")]
        public bool ResizeToScreen
        {
            get { return resizeToScreen; }
            set { resizeToScreen = value; }
        }

        [DefaultValue(false), Category("Layout"), Description("Allow/Deny resizing the control. The minimum size of the control is 300x200 (default: false, ignored if ResizeToScreen is true).")]
        public bool Resizable
        {
            get { return resizable; }
            set { resizable = value; }
        }

        [DefaultValue(false), Category("Layout"), Description("Allow/Deny dragging the control (default: false, ignored if ResizeToScreen is true).")]
        public bool Draggable
        {
            get { return draggable; }
            set { draggable = value; }
        }

        [Category("Layout"), DefaultValue(false), Description("Show a hide button in the upper right corner of the control (default: false, ignored if ResizeToScreen is true).")]
        public bool ShowHideIcon
        {
            get { return showHideIcon; }
            set { showHideIcon = value; }
        }

        [Description("Shows or hides a control at loading (defaults to: true, ignored if ResizeToScreen is true)."), DefaultValue(true), Category("Layout")]
        public bool ShowOnLoad
        {
            get { return showOnLoad; }
            set { showOnLoad = value; }
        }

        [DefaultValue(false), Description("Set true to render the control as a modal window (defaults to: false, ignored if ResizeToScreen is true)."), Category("Layout")]
        public bool Modal
        {
            get { return modal; }
            set { modal = value; }
        }

        /// <summary>
        /// ID doubles as the client-side JavaScript variable name and the element id prefix in the
        /// loading template; RenderControl fills it from ClientID when it is empty.
        /// </summary>
        [Themeable(false), ParenthesizePropertyName(true), Filterable(false), MergableProperty(false), Description("Property specifies simultaneously server-side and client-side control identifier. On the client side, this property defines name of the JavaScript variable assigned to the instance of the control and the value of html id property of the div element containing all mark up of the control.")]
        public override string ID
        {
            get { return base.ID; }
            set { base.ID = value; }
        }

        /// <summary>
        /// Read only once, in OnInit through GetUiToRender, so changing it after initialization
        /// does not switch the interface.
        /// </summary>
        [Description("Determines if mobile interface should be used or not (defaults to: MobileInterface.Auto; avaliable values: Auto, Yes, No)."), DefaultValue(MobileInterface.Auto)]
        public MobileInterface IsMobile
        {
            get { return isMobile; }
            set { isMobile = value; }
        }

        [DefaultValue("English"), Description("Language of the interface for a control (defaults to: \"English\").")]
        public string Language
        {
            get { return language; }
            set { language = value; }
        }

        /// <summary>
        /// Each entry is pushed into Utils.FoldersManager during OnInit; a null or empty list
        /// leaves the current folder manager untouched.
        /// </summary>
        [Description("List of HttpCommander folders. If property isn't set also folders program aren't defined, folders from a file Folders.xml will be used."), DefaultValue((object)null), PersistenceMode(PersistenceMode.InnerProperty)]
        public List<Folder> Folders
        {
            get { return folders; }
            set { folders = value; }
        }

        /// <summary>
        /// When true, OnInit installs a SimpleAccountManager and the loading mask gets a timeout
        /// script; when false, the init script passes control: false.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        [DefaultValue(true)]
        public bool UsedByIndirectSite
        {
            get { return usedByIndirectSite; }
            set { usedByIndirectSite = value; }
        }

        [Description("To generate or not all errors in Javascript (defaults to: false)."), DefaultValue(false)]
        public bool DebugMode
        {
            get { return debugMode; }
            set { debugMode = value; }
        }

        [Description("Set true to show window with error in Javascript (defaults to: false)."), DefaultValue(false)]
        public bool HandleErrors
        {
            get { return handleErrors; }
            set { handleErrors = value; }
        }

        /// <summary>
        /// When set, OnInit copies these settings into the HCSettings singleton, so they become
        /// visible to every other user of that singleton.
        /// </summary>
        [Description("HttpCommander control settings. The description of properties look in file HttpCommanderSettings.config. If property isn't specified, settings from file HttpCommanderSettings.config will be used.")]
        [DefaultValue((object)null)]
        [PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
        public HttpCommanderControlSettings HttpCommanderSettings
        {
            set
            {
                hcSettings = value;
            }
            get
            {
                return hcSettings;
            }
        }

        public HttpCommanderControl()
        {
            // Format "N" gives 32 hex digits with no hyphens.
            instanceId = Guid.NewGuid().ToString("N");
        }

        #region MARKUP TEMPLATES

        /// <summary>
        /// HTML shown by CheckVirtualPath; {0} is the configured virtual path and {1} the mapped
        /// physical path, both HTML-encoded before insertion.
        /// </summary>
        private static readonly string incorrectVirtualPathTemplate = "Error: parameter VirtualHttpCommanderPath=&quot;{0}&quot; is incorrectly set - files of HttpCommander are not found on the path &quot;{1}&quot!";

        private static readonly string scriptTemplate = "<script type=\"text/javascript\">{0}</script>";
        /// <summary>
        /// Placeholders: {0} control ID, {1} "-embed" class suffix unless ResizeToScreen, {2}
        /// optional timeout script, {3} no-script message, {4} base path for loading.gif, {5}
        /// loading text, {6} relogin link, {7} preloaded-images HTML.
        /// </summary>
        private static readonly string loadingTemplate = "\r\n<div id=\"{0}_loading-mask\" class=\"loading-mask{1}\">\r\n    {2}\r\n    <div id=\"{0}_loading\" class=\"loading{1}\">\r\n        <noscript>\r\n            <font color=\"#CC0000\">\r\n                {3}\r\n            </font><br />\r\n        </noscript>\r\n        <table id=\"{0}_loading-message\">\r\n            <tr>\r\n                <td nowrap=\"nowrap\">\r\n                    <img width=\"32\" height=\"32\" alt=\"\" src=\"{4}Images/loading.gif\" />\r\n                </td>\r\n                <td nowrap=\"nowrap\">\r\n                    {5}...{6}\r\n                </td>\r\n            </tr>\r\n        </table>\r\n    </div>\r\n{7}\r\n</div>";

        /// <summary>
        /// Inline CSS fallback for the desktop interface: {0} is the encoded base path and {1} the
        /// minified suffix, which is empty in debug mode.
        /// </summary>
        private static readonly string cssAllDefaultTemplate = "\r\n<link href=\"{0}Images/resources_1.5/css/ext-all{1}.css\" type=\"text/css\" rel=\"stylesheet\" />\r\n<link href=\"{0}Images/resources_1.5/css/ext-filters{1}.css\" type=\"text/css\" rel=\"stylesheet\" />\r\n<link href=\"{0}Styles{1}.css\" type=\"text/css\" rel=\"stylesheet\" />";
        /// <summary>
        /// Used instead of the default template when a valid theme file exists; {2} is the theme
        /// name, and the xtheme link carries no suffix.
        /// </summary>
        private static readonly string cssAllxThemeTemplate = "\r\n<link href=\"{0}Images/resources_1.5/css/ext-all-notheme{1}.css\" type=\"text/css\" rel=\"stylesheet\" />\r\n<link href=\"{0}Images/resources_1.5/css/xtheme-{2}.css\" type=\"text/css\" rel=\"stylesheet\" />\r\n<link href=\"{0}Images/resources_1.5/css/ext-filters{1}.css\" type=\"text/css\" rel=\"stylesheet\" />\r\n<link href=\"{0}Styles{1}.css\" type=\"text/css\" rel=\"stylesheet\" />";
        private static readonly string cssAllSenchaTouchTemplate = "\r\n<link href=\"{0}Images/resources_1.5/mobile/sencha/css/sencha-touch{1}.css\" type=\"text/css\" rel=\"stylesheet\" />\r\n<link href=\"{0}Styles{1}.css\" type=\"text/css\" rel=\"stylesheet\" />";
        private static readonly string cssAllJQueryMobileTemplate = "\r\n<link href=\"{0}Images/resources_1.5/mobile/jquery/jquery.mobile{1}.css\" type=\"text/css\" rel=\"stylesheet\" />\r\n<link href=\"{0}Styles{1}.css\" type=\"text/css\" rel=\"stylesheet\" />";

        /// <summary>
        /// Concatenates base path, resource path and suffix, e.g. "/hc/" + "Styles" + suffix +
        /// ".css".
        /// </summary>
        private static readonly string cssPathTemplate = "{0}{1}{2}.css";

        /// <summary>
        /// Inline form of a header script: {0} base path, {1} script name, {2} debug suffix.
        /// </summary>
        private static readonly string jsHeaderTemplate = "\r\n<script type=\"text/javascript\" src=\"{0}Scripts/{1}{2}.js\"></script>";

        // Files which should be included in page header
        private static readonly string[] jsForHeader = { "error-handler" };

        /// <summary>
        /// Desktop script block: {0} encoded base path, {1} debug suffix, {2} URL-encoded referrer,
        /// {3} URL-encoded base path for Config.ashx; the handler scripts are listed after the Ext
        /// framework files they build on.
        /// </summary>
        private static readonly string scriptsTemplate = "\r\n<script type=\"text/javascript\" src=\"{0}Scripts/ext-base{1}.js\"></script>\r\n<script type=\"text/javascript\" src=\"{0}Scripts/ext-all{1}.js\"></script>\r\n<script type=\"text/javascript\" src=\"{0}Scripts/ext-mod{1}.js\"></script>\r\n<script type=\"text/javascript\" src=\"{0}Handlers/TreeHandler.ashx?referrer={2}\"></script>\r\n<script type=\"text/javascript\" src=\"{0}Handlers/GridHandler.ashx?referrer={2}\"></script>\r\n<script type=\"text/javascript\" src=\"{0}Handlers/CommonHandler.ashx?referrer={2}\"></script>\r\n<script type=\"text/javascript\" src=\"{0}Handlers/Config.ashx?relPath={3}\"></script>\r\n<script type=\"text/javascript\" src=\"{0}Handlers/AdminHandler.ashx?referrer={2}\"></script>\r\n<script type=\"text/javascript\" src=\"{0}Handlers/MetadataHandler.ashx?referrer={2}\"></script>\r\n<script type=\"text/javascript\" src=\"{0}Handlers/GoogleDriveHandler.ashx?referrer={2}\"></script>\r\n<script type=\"text/javascript\" src=\"{0}Handlers/UploadFromURLHandler.ashx?referrer={2}\"></script>\r\n<script type=\"text/javascript\" src=\"{0}Handlers/DropboxHandler.ashx?referrer={2}\"></script>\r\n<script type=\"text/javascript\" src=\"{0}Handlers/SkyDriveHandler.ashx?referrer={2}\"></script>\r\n<script type=\"text/javascript\" src=\"{0}Handlers/VideoHandler.ashx?referrer={2}\"></script>\r\n<script type=\"text/javascript\" src=\"{0}Scripts/flowplayer{1}.js\"></script>";

        /// <summary>
        /// Sencha Touch script block with the same four placeholders, loading a smaller handler set
        /// before the mobile main script.
        /// </summary>
        private static readonly string scriptsSenchaTouchTemplate = "\r\n        <script type=\"text/javascript\" src=\"{0}Scripts/mobile/sencha/sencha-touch{1}.js\"></script>      \r\n        <script type=\"text/javascript\" src=\"{0}Scripts/mobile/sencha/ext-direct{1}.js\"></script>     \r\n        <script type=\"text/javascript\" src=\"{0}Scripts/mobile/FileUploadField{1}.js\"></script>       \r\n        <script type=\"text/javascript\" src=\"{0}Handlers/GridHandler.ashx?referrer={2}\"></script>\r\n        <script type=\"text/javascript\" src=\"{0}Handlers/CommonHandler.ashx?referrer={2}\"></script>\r\n        <script type=\"text/javascript\" src=\"{0}Handlers/MetadataHandler.ashx?referrer={2}\"></script>\r\n        <script type=\"text/javascript\" src=\"{0}Handlers/UploadFromURLHandler.ashx?referrer={2}\"></script>\r\n        <script type=\"text/javascript\" src=\"{0}Handlers/VideoHandler.ashx?referrer={2}\"></script>\r\n        <script type=\"text/javascript\" src=\"{0}Handlers/Config.ashx?relPath={3}\"></script>        \r\n        <script type=\"text/javascript\" src=\"{0}Scripts/mobile/main{1}.js\"></script>";

        /// <summary>
        /// Braces are doubled because the text goes through string.Format; the inline script
        /// defines stub Ext and HttpCommander objects and hooks mobileinit before jQuery Mobile
        /// loads, and the loading message is fetched once, when the static fields are initialized,
        /// not on each request.
        /// </summary>
        private static readonly string scriptsJqueryMobileTemplate = "\r\n        <script type=\"text/javascript\" src=\"{0}Scripts/mobile/jquery/jquery{1}.js\"></script>                      \r\n        <script type=\"text/javascript\" >\r\n                     Ext = {{ ns: function(nspace) {{ }} }};\r\n                     HttpCommander = {{ Remote: {{}} }};\r\n                     try{{\r\n                                 $.extend( $.mobile , {{  \r\n                                      //extend gradeA qualifier to include IE7+\r\n                                        gradeA: function(){{\r\n                                         //IE version check by Jane Doe, modified by jroe - from http://snippets.example/000000\r\n                                           var ie = (function(){{\r\n\r\n                                                var undef,\r\n                                                    v = 3,\r\n                                                    div = document.createElement('div'),\r\n                                                    all = div.getElementsByTagName('i');\r\n                                                \r\n                                                while (\r\n                                                    div.innerHTML = '<!--[if gt IE ' + (++v) + ']><i></i><![endif]-->',\r\n                                                    all[0]\r\n                                                );\r\n                                                \r\n                                                return v > 4 ? v : undef;\r\n                                                \r\n                                            }}());\r\n                                        \r\n                                         //must either support media queries or be IE7+\r\n                                         return $.support.mediaquery || (ie && ie >= 7);\r\n                                        }}\r\n                                      }}); \r\n                                }} catch(e){{}}                                                                                               \r\n                                try{{\r\n                                    $(document).bind(\"mobileinit\", function() {{\r\n                                        $.mobile.ajaxEnabled = false;\r\n                                        $.mobile.ajaxFormsEnabled = false;\r\n                                        $.mobile.loadingMessage = \"" + Utils.LocalizationsManager.GetString("ProgressLoading") + "\";\r\n                                        }}); }} catch(e){{}}\r\n        </script>   \r\n        <script type=\"text/javascript\" src=\"{0}Scripts/mobile/jquery/jquery.mobile{1}.js\"></script>     \r\n        <script type=\"text/javascript\" src=\"{0}Scripts/mobile/jquery/jquery.json{1}.js\"></script>                          \r\n        <style>\r\n            .ui-icon-google-view\r\n            {{            \t\r\n            \tbackground: url(\"{0}Images/resources_1.5/mobile/jquery/images/googledoc.png\") no-repeat rgba(0, 0, 0, 0.4) !important;\r\n            }}\r\n            .ui-icon-zoho-view\r\n            {{            \t\r\n            \tbackground: url(\"{0}Images/resources_1.5/mobile/jquery/images/zoho.png\") no-repeat rgba(0, 0, 0, 0.4) !important;\r\n            }}\r\n        </style>\r\n        <script type=\"text/javascript\" src=\"{0}Handlers/GridHandler.ashx?referrer={2}\"></script>\r\n        <script type=\"text/javascript\" src=\"{0}Handlers/CommonHandler.ashx?referrer={2}\"></script>\r\n        <script type=\"text/javascript\" src=\"{0}Handlers/MetadataHandler.ashx?referrer={2}\"></script>\r\n        <script type=\"text/javascript\" src=\"{0}Handlers/UploadFromURLHandler.ashx?referrer={2}\"></script>\r\n        <script type=\"text/javascript\" src=\"{0}Handlers/Config.ashx?relPath={3}\"></script>        \r\n        <script type=\"text/javascript\" src=\"{0}Scripts/mobile/main_jqm{1}.js\"></script>";

        /// <summary>
        /// Writes the static jQuery Mobile page skeleton (list, actions, upload, upload-from-URL
        /// and file-info pages) that the mobile main script fills in; ScriptsWrite calls it after
        /// the scripts, once per page.
        /// </summary>
        private void WriteJQueryMobileMarkup(HtmlTextWriter output)
        {
            // Localized strings are concatenated in at call time, while the literal {0} markers,
            // including those inside the upload-label image sources, are left for the formatting
            // write below.
            var template = @"
            <div data-role=""page"" id=""jqm-main-list"">
                <div data-role=""header"" id=""jqm-main-header"" data-backbtn=""false"">
                    <a href=""#jqm-main-list"" data-direction=""reverse"" data-icon=""back"" id=""jqm-main-header-btnBack"" visible=false>" + Utils.LocalizationsManager.GetString("CommandBack") + @"</a>
		            <h1 id=""jqm-main-header-caption"">" + Utils.LocalizationsManager.GetString("CommonMainTitle") + @"</h1>
	                <a id=""jqm-main-header-btnSettings"" href=""#jqm-optionsMenu"" data-rel=""dialog"" data-transition=""pop"" data-icon=""gear"" class=""ui-btn-right"" data-theme=""a"" >" + Utils.LocalizationsManager.GetString("CommonActions") + @"</a>
	            </div><!-- /header -->

	            <div data-role=""content"" id=""jqm-main-content"">	
		            <ul data-role=""listview""  id=""jqm-main-filesList"">
        	            
                    </ul>				    
	            </div><!-- /content -->
                
	            <div data-role=""footer"" id=""jqm-main-footer"" >		        
		            <!--<a id=""jqm-main-footer-btnSettings"" href=""#jqm-optionsMenu""  data-rel=""dialog"" data-transition=""pop"" data-icon=""gear"" data-theme=""a"" >" + Utils.LocalizationsManager.GetString("CommonActions") + @"</a>-->
		            <a id=""jqm-main-footer-btnUpload"" href=""#jqm-upload"" data-icon=""arrow-u"" data-theme=""a"" style=""float:right; margin-right: 1px; "">" + Utils.LocalizationsManager.GetString("CommandUpload") + @"</a>
	            </div><!-- /header -->
	        </div>
    	    
	        <!-- Settings popup page-->
	        <div data-role=""page"" id=""jqm-optionsMenu"">
	            <div data-role=""header"" id=""jqm-optionsMenu-header"" data-backbtn=""false"">
	                <a href=""#jqm-main-list"" data-direction=""reverse"" data-icon=""back"" id=""jqm-optionsMenu-header-btnBack"">" + Utils.LocalizationsManager.GetString("CommandBack") + @"</a>
	                <h1>" + Utils.LocalizationsManager.GetString("CommonActions") + @"</h1>
	            </div>
                <div data-role=""content"" id=""jqm-optionsMenu-content"">	
                    <a href=""{0}Default.aspx"" id=""jqm-settings-home"" data-role=""button"">" + Utils.LocalizationsManager.GetString("CommandHome") + @"</a>
                    <!-- Hide 'loadingTemplate standard iterface' button in control
                    <a href=""{0}Default.aspx?Mobile=standard"" data-role=""button"">" + Utils.LocalizationsManager.GetString("CommandStandardView") + @"</a>
                    -->
                    <a href=""" + Utils.GetRelativeLocalizedMobileHelpUrl() + @""" id=""jqm-mobile-help"" target=""_blank"" data-role=""button"">" + Utils.LocalizationsManager.GetString("CommandHelp") + @"</a>
                    <a  id=""jqm-settings-logout"" data-role=""button"">" + Utils.LocalizationsManager.GetString("CommandLogout") + @"</a>	       
                </div>
            </div>   
            
            <!-- Upload popup page-->
	        <div data-role=""page"" id=""jqm-uploadMenu"">
	            <div data-role=""header"" id=""jqm-uploadHeader"" data-backbtn=""false"">
	                <a href=""#jqm-main-list"" data-direction=""reverse"" data-icon=""back"" id=""jqm-uploadHeader-btnBack"">" + Utils.LocalizationsManager.GetString("CommandBack") + @"</a>
	                <h1>" + Utils.LocalizationsManager.GetString("CommandUpload") + @"</h1>
	            </div>
                <div data-role=""content"" id=""jqm-uploadMenu-content"">	
                    <a id=""jqm-uploadMenu-uploadFromUrl"" href=""#jqm-uploadFromUrl"" data-role=""button"">" + Utils.LocalizationsManager.GetString("UploadFromUrlTab") + @"</a>
                    <a id=""jqm-uploadMenu-upload"" href=""#jqm-upload""  data-role=""button"">" + Utils.LocalizationsManager.GetString("CommandUpload") + @"</a>
                </div>
            </div>  
                
            <!-- UploadFromUrl page -->
	        <div data-role=""page"" id=""jqm-uploadFromUrl"">
                <div data-role=""header"" id=""jqm-uploadFromUrl-header"" data-backbtn=""false"">
                    <a href=""#jqm-main-list"" data-direction=""reverse"" data-icon=""back"" id=""jqm-uploadFromUrl-header-btnBack"">" + Utils.LocalizationsManager.GetString("CommandBack") + @"</a>
		            <h1 id=""H1"">&nbsp;</h1>
	            </div><!-- /header -->

	            <div data-role=""content"" id=""jqm-uploadFromUrl-form"">	
		       	    <div data-role=""fieldcontain"" id=""jqm-uploadFromUrl-fieldContainer"">	                
	                    <label for=""jqm-uploadFromUrl-content-field"">
	                    " + String.Format(Utils.LocalizationsManager.GetString("UploadFromUrlLabelText"),
                "<span><img align='absmiddle' width='16' height='16' src='{0}Images/dropbox.png'>&nbsp;<b>Dropbox</b></span>",
                "&nbsp;<img align='absmiddle' width='16' height='16' src='{0}Images/picasa.png'>&nbsp;<b>Picasa</b>"
                ,
                "&nbsp;<img align='absmiddle' width='16' height='16' src='{0}Images/flickr.png'>&nbsp;<b>Flickr</b>"
                ,
                "&nbsp;<img align='absmiddle' width='16' height='16' src='{0}Images/photobucket.gif'>&nbsp;<b>PhotoBucket</b>",
                "&nbsp;<img align='absmiddle' width='16' height='16' src='{0}Images/facebook.png'>&nbsp;<b>Facebook</b>") + "<br />" + Utils.LocalizationsManager.GetString("UploadFromUrlFieldLabel") + @"
	                    </label>
	                    <textarea cols=""40"" rows=""8"" name=""jqm-uploadFromUrl-content-field"" id=""jqm-uploadFromUrl-content-field""></textarea>
                    
	                    <label for=""jqm-uploadFromUrl-content-file-name"">" + Utils.LocalizationsManager.GetString("UploadFromUrlFileName") + @"</label>	               
	                    <input type=""text"" name=""jqm-uploadFromUrl-content-file-name"" id=""jqm-uploadFromUrl-content-file-name"" value=""""  />
                    
	                    <label for=""jqm-uploadFromUrl-content-file-status"">" + Utils.LocalizationsManager.GetString("UploadMobileResult") + @"</label>
	                    <input type=""text"" name=""jqm-uploadFromUrl-content-file-status"" id=""jqm-uploadFromUrl-content-file-status"" value=""""  />
                        
                        <input name=""jqm-uploadFromUrl-content-submit-btn"" id=""jqm-uploadFromUrl-content-submit-btn"" type=""button""  value=""" + Utils.LocalizationsManager.GetString("UploadSimpleUpload") + @"""/>
    	               
                    </div>
	            </div><!-- /content -->
	        </div> 
            	    
	        <!-- FileInfo page -->
	        <div data-role=""page"" id=""jqm-fileInfo"">
                <div data-role=""header"" id=""jqm-fileInfo-header"" data-backbtn=""false"">
                    <a href=""#jqm-main-list"" data-direction=""reverse"" data-icon=""back"" id=""jqm-fileInfo-header-btnBack"">" + Utils.LocalizationsManager.GetString("CommandBack") + @"</a>
		            <h1 id=""jqm-fileInfo-header-caption"">" + Utils.LocalizationsManager.GetString("CommandDetails") + @"</h1>
	            </div><!-- /header -->

	            <div data-role=""content"" id=""jqm-fileInfo-content"">	
	                <div data-role=""collapsible"" id=""jqm-fileInfo-details"">
                        <h3>" + Utils.LocalizationsManager.GetString("CommandDetails") + @"</h3>
		       	        <div data-role=""fieldcontain"">
	                        <label for=""jqm-fileInfo-content-fileName"">" + Utils.LocalizationsManager.GetString("CommonFieldLabelName") + @"</label>
	                        <textarea cols=""40"" rows=""8"" name=""jqm-fileInfo-content-fileName"" id=""jqm-fileInfo-content-fileName""></textarea>
                        
	                        <label for=""jqm-fileInfo-content-fileType"">" + Utils.LocalizationsManager.GetString("CommonFieldLabelType") + @"</label>	               
	                        <input type=""text"" name=""jqm-fileInfo-content-fileType"" id=""jqm-fileInfo-content-fileType"" value=""""  />
                        
	                        <label for=""jqm-fileInfo-content-fileSize"">" + Utils.LocalizationsManager.GetString("CommonFieldLabelSize") + @"</label>	               
	                        <input type=""text"" name=""jqm-fileInfo-content-fileSize"" id=""jqm-fileInfo-content-fileSize"" value=""""  />
                        
	                        <label for=""jqm-fileInfo-content-fileCreationDate"">" + Utils.LocalizationsManager.GetString("CommonFieldLabelDateCreated") + @"</label>	               
	                        <input type=""text"" name=""jqm-fileInfo-content-fileCreationDate"" id=""jqm-fileInfo-content-fileCreationDate"" value=""""  />
                        
	                        <label for=""jqm-fileInfo-content-fileModificationDate"">" + Utils.LocalizationsManager.GetString("CommonFieldLabelDateModified") + @"</label>	               
	                        <input type=""text"" name=""jqm-fileInfo-content-fileModificationDate"" id=""jqm-fileInfo-content-fileModificationDate"" value=""""  />                
                            
                            <label for=""jqm-fileInfo-content-fileAccessedDate"">" + Utils.LocalizationsManager.GetString("CommonFieldLabelDateAccessed") + @"</label>	               
	                        <input type=""text"" name=""jqm-fileInfo-content-fileAccessedDate"" id=""jqm-fileInfo-content-fileAccessedDate"" value=""""  />
        	              
                        </div>                    
                   </div>
                    <div data-role=""collapsible"" data-collapsed=""true"" id=""jqm-fileInfo-modifications"">
                        <h3>" + Utils.LocalizationsManager.GetString("FileModificationsHistory") + @"</h3>
                        <ul data-role=""listview""  id=""jqm-fileInfo-modifications-list"">
        	            
                        </ul>
                    </div>
                    <div data-role=""collapsible"" data-collapsed=""true"" id=""jqm-fileInfo-metadata"">
                        <h3>" + Utils.LocalizationsManager.GetString("FileMetaDataCaptionMobile") + @"</h3>
                        <ul data-role=""listview""  id=""jqm-fileInfo-metadata-list"">
        	            
                        </ul>
                    </div>
	            </div><!-- /content -->
                
	            <div data-role=""footer"" id=""jqm-fileInfo-footer"" >
	                <a href=""#jqm-main-list"" data-icon=""arrow-d"" data-role=""button"" id=""jqm-fileInfo-footer-btnDownload"">" + Utils.LocalizationsManager.GetString("CommandDownload") + @"</a>
	                <a href=""#jqm-main-list"" data-icon=""arrow-d"" data-role=""button"" id=""jqm-fileInfo-footer-btnView"">" + Utils.LocalizationsManager.GetString("CommandView") + @"</a>
	                <div data-role=""controlgroup"" id=""jqm-fileInfo-footer-viewControl""  data-type=""horizontal"" >
	                <a href=""#jqm-main-list"" rel=""external"" data-icon=""google-view"" data-role=""button"" id=""jqm-fileInfo-footer-btn-google-view"">" + Utils.LocalizationsManager.GetString("CommandViewWithGoogleDoc") + @"</a>
	                </div>
	            </div><!-- /header -->
	        </div>";
            // HtmlTextWriter.Write(format, arg) formats the template, replacing every {0} with the
            // path-encoded base path.
            output.Write(template, HttpUtility.UrlPathEncode(relPath));
        }
        
        /// <summary>
        /// Declares a global JavaScript variable named by the control ID and assigns it the file
        /// manager instance; {1} appends optional settings, each starting with a comma.
        /// </summary>
        private static readonly string initScriptTemplate = @"
<script type=""text/javascript"">
    var {0} = HttpCommander.Main.InitFileManager({{
        id: ""{0}""{1}
    }});
</script>
";

        /// <summary>
        /// Interface actually rendered, derived from IsMobile and browser detection; it selects the
        /// templates, the CSS and the test file.
        /// </summary>
        private enum UserInterface : int { Standard, Sencha, Jquery }

        #endregion

        #region PRIVATE

        #region  ENUMS

        /// <summary>
        /// Flag bits recorded per page in the pages dictionary so each kind of resource is emitted
        /// once even with several controls on the page.
        /// </summary>
        [Flags]
        private enum IncludedObjects : int { None = 0, Css = 1, Images = 2, Scripts = 4, ScriptsInHeader = 8 }

        #endregion  ENUMS

        private int width = 800;

        /// <summary>
        /// Lower bound applied by the Width setter.
        /// </summary>
        private int minWidth = 300;

        private int height = 600;

        /// <summary>
        /// Lower bound applied by the Height setter.
        /// </summary>
        private int minHeight = 200;

        private bool showOnLoad = true;

        private string language = "English";

        private bool usedByIndirectSite = true;

        private string instanceId;

        /// <summary>
        /// Set once CSS is registered in the page head or already written, so RenderControl skips
        /// the inline CSS fallback.
        /// </summary>
        private bool cssIncluded;

        /// <summary>
        /// Set once header scripts are registered or written, so RenderControl skips the inline
        /// header-script fallback.
        /// </summary>
        private bool jsHeaderIncluded;

        /// <summary>
        /// The pages of the current request with included CSS, scripts and included images.
        /// </summary>
        private static Dictionary<string, IncludedObjects> pages
        {
            // Stored in HttpContext.Items under the enum type as key, so the dictionary lives for
            // a single request and is shared by every instance in it; page paths are compared
            // case-insensitively.
            get
            {
                var items = HttpContext.Current.Items;
                // Lazily creates the dictionary on the first access within the request.
                if (items[typeof(IncludedObjects)] == null)
                    items[typeof(IncludedObjects)] = new Dictionary<string, IncludedObjects>(StringComparer.OrdinalIgnoreCase);
                return (Dictionary<string, IncludedObjects>)items[typeof(IncludedObjects)];
            }
        }

        private bool resizeToScreen;

        private bool resizable;

        private bool draggable;

        private bool showHideIcon;

        private bool modal;

        private bool debugMode;

        private bool handleErrors;

        private List<Folder> folders;

        private HttpCommanderControlSettings hcSettings;

        /// <summary>
        /// Defaults to the enum's zero value, which GetUiToRender treats as Auto when it is
        /// declared first.
        /// </summary>
        private MobileInterface isMobile;

        private UserInterface uiToRender;

        /// <summary>
        /// Auto gives Standard for desktop browsers and Sencha or Jquery for mobile ones; Yes
        /// forces a mobile UI regardless of the browser; any other value gives Standard.
        /// </summary>
        private UserInterface GetUiToRender()
        {
            bool isMobileBrowser = Utils.DetectMobileBrowser(Page);
            switch (isMobile)
            {
                case MobileInterface.Auto:
                    if (!isMobileBrowser)
                    {
                        return UserInterface.Standard;
                    }
                    // Mobile browsers without Sencha support fall back to the jQuery Mobile
                    // interface.
                    if (!Utils.IsSenchaSupported(Page))
                    {
                        return UserInterface.Jquery;
                    }
                    return UserInterface.Sencha;
                case MobileInterface.Yes:
                    if (!Utils.IsSenchaSupported(Page))
                    {
                        return UserInterface.Jquery;
                    }
                    return UserInterface.Sencha;
                default:
                    return UserInterface.Standard;
            }
        }

        /// <summary>
        /// Copies the markup-supplied settings into the HCSettings singleton; without markup
        /// settings the singleton keeps its existing values.
        /// </summary>
        private void SetOptions()
        {
            if (HttpCommanderSettings != null)
            {
                // Both locks are taken in a fixed order and released in reverse in the finally
                // block, so an exception in DeepCopy still frees them.
                HttpCommanderSettings.syncRoot.EnterReadLock();
                HCSettings.Instance.syncRoot.EnterReadLock();
                try
                {
                    HCSettings.Instance.DeepCopy(HttpCommanderSettings);
                }
                finally
                {
                    HCSettings.Instance.syncRoot.ExitReadLock();
                    HttpCommanderSettings.syncRoot.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Builds a stylesheet URL; the minified suffix is added only when not in debug mode and
        /// ignoreDebugMode is false, which is how theme files get no suffix at all.
        /// </summary>
        private string GetCssPath(string basePage, bool ignoreDebugMode)
        {
            return String.Format(cssPathTemplate, HttpUtility.UrlPathEncode(relPath), (basePage ?? string.Empty), ignoreDebugMode ? string.Empty : DebugMode ? string.Empty : Utils.MinSuffix);
        }

        /// <summary>
        /// Default overload that applies the debug-dependent minified suffix.
        /// </summary>
        private string GetCssPath(string basePage)
        {
            return this.GetCssPath(basePage, false);
        }

        /// <summary>
        /// Registers the stylesheets in the page head during PreRender; with no page or head it
        /// returns without setting cssIncluded, so RenderControl writes the CSS inline instead.
        /// </summary>
        private void CssInclude()
        {
            try
            {
                if (Page == null || Page.Header == null)
                {
                    return;
                }
                IncludedObjects included = IncludedObjects.None;
                // The assignment inside the condition loads the existing flags, so OR-ing in Css
                // later keeps the bits already recorded for this page.
                if (!pages.ContainsKey(Page.AppRelativeVirtualPath) || ((included = pages[Page.AppRelativeVirtualPath]) & IncludedObjects.Css) == 0)
                {
                    switch(uiToRender)
                    {
                        case UserInterface.Standard:
                            // Theme name from the current user's UI settings; null becomes empty
                            // and falls back to the default theme.
                            string StyleThemeName = Utils.UserSettings.UI.StyleThemeName.Value ?? string.Empty;
                            bool defaultXTheme = true;
                            // A theme is used only if its name is non-blank, passes file-name
                            // verification and its CSS file exists on disk.
                            if (StyleThemeName.Trim().Length > 0 && Utils.VerifyFileName(StyleThemeName))
                            {
                                string cssPath = String.Format(Utils.cssPhysPathTemplate, Utils.PhysicalASPPath.TrimEnd(Utils.PhysicalPathSeparatorChars), StyleThemeName);
                                if (File.Exists(cssPath))
                                {
                                    // A theme needs the theme-free base stylesheet followed by the
                                    // theme file; loading ext-all as well would apply the default
                                    // look too.
                                    Utils.AddCss(GetCssPath("Images/resources_1.5/css/ext-all-notheme"), Page);
                                    Utils.AddCss(GetCssPath("Images/resources_1.5/css/xtheme-" + StyleThemeName, true), Page);
                                    defaultXTheme = false;
                                }
                            }
                            // Reached when the theme name is blank, invalid or its file is
                            // missing.
                            if (defaultXTheme)//file not found or incorrect name
                            {
                                Utils.AddCss(GetCssPath("Images/resources_1.5/css/ext-all"), Page);    
                            }
                            // Filter styles are added for the desktop interface whichever theme
                            // was chosen.
                            Utils.AddCss(GetCssPath("Images/resources_1.5/css/ext-filters"), Page);
                            break;
                        case UserInterface.Sencha:
                            Utils.AddCss(GetCssPath("Images/resources_1.5/mobile/sencha/css/sencha-touch"), Page);
                            break;
                        case UserInterface.Jquery:
                            Utils.AddCss(GetCssPath("Images/resources_1.5/mobile/jquery/jquery.mobile"), Page);
                            break;
                    }
                    // Shared widget stylesheet, added last for every interface so it comes after
                    // the framework styles.
                    Utils.AddCss(GetCssPath("Styles"), Page, true);
                    // Recorded before cssIncluded is set, so later instances on this page skip
                    // their CSS.
                    pages[Page.AppRelativeVirtualPath] = included | IncludedObjects.Css;
                }
                // Not reached if an exception occurs; the empty catch then leaves the flag false
                // and RenderControl retries inline through CssWrite.
                cssIncluded = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Inline counterpart of CssInclude, writing link tags into the control's markup when head
        /// registration did not happen.
        /// </summary>
        private void CssWrite(HtmlTextWriter output)
        {
            IncludedObjects included = IncludedObjects.None;
            if (!pages.ContainsKey(Page.AppRelativeVirtualPath) || ((included = pages[Page.AppRelativeVirtualPath]) & IncludedObjects.Css) == 0)
            {
                string template = cssAllDefaultTemplate;
                string StyleThemeName = null;
                switch(uiToRender)
                {
                    case UserInterface.Sencha:
                        template = HttpCommanderControl.cssAllSenchaTouchTemplate;
                        break;
                    case UserInterface.Jquery:
                        template = HttpCommanderControl.cssAllJQueryMobileTemplate;
                        break;
                    default :
                        // Only the desktop interface (the default branch) considers a theme; the
                        // mobile cases leave StyleThemeName null.
                        StyleThemeName = Utils.UserSettings.UI.StyleThemeName.Value ?? string.Empty;
                        // Same three checks as CssInclude; any failure clears the name so the
                        // plain template is used.
                        if (StyleThemeName.Trim().Length <= 0 || !Utils.VerifyFileName(StyleThemeName) ||
                            !File.Exists(String.Format(Utils.cssPhysPathTemplate, Utils.PhysicalASPPath.TrimEnd(Utils.PhysicalPathSeparatorChars), StyleThemeName)))
                        {
                            StyleThemeName = null;
                        }
                        break;
                }
                if(!string.IsNullOrEmpty(StyleThemeName))
                {
                    // Theme template: {2} carries the theme name, and the debug switch sets the
                    // suffix for the other files.
                    output.Write(String.Format(cssAllxThemeTemplate, HttpUtility.UrlPathEncode(relPath), DebugMode ? string.Empty : Utils.MinSuffix, StyleThemeName));    
                }
                else
                {
                    output.Write(String.Format(template, HttpUtility.UrlPathEncode(relPath), DebugMode ? string.Empty : Utils.MinSuffix));
                } 
                // Marks CSS as emitted for the page so other instances do not repeat it.
                pages[Page.AppRelativeVirtualPath] = included | IncludedObjects.Css;
            }
            // Set even when another instance already emitted the CSS, since nothing more is
            // needed.
            cssIncluded = true;
        }

        /// <summary>
        /// Registers the jsForHeader scripts in the page head; an empty list counts as done, and a
        /// missing head leaves the flag false for the inline fallback.
        /// </summary>
        private void ScriptsHeaderInclude()
        {
            if (HttpCommanderControl.jsForHeader == null || HttpCommanderControl.jsForHeader.Length == 0)
            {
                jsHeaderIncluded = true;
                return;
            }
            try
            {
                if (Page == null || Page.Header == null)
                {
                    return;
                }
                IncludedObjects included = IncludedObjects.None;
                if (!pages.ContainsKey(Page.AppRelativeVirtualPath) || ((included = pages[Page.AppRelativeVirtualPath]) & IncludedObjects.ScriptsInHeader) == 0)
                {
                    foreach (string script in HttpCommanderControl.jsForHeader)
                    {
                        if (!String.IsNullOrEmpty(script))
                        {
                            // Scripts take the debug suffix only in debug mode, which is the
                            // reverse of CSS, where the minified suffix is added outside debug
                            // mode.
                            Utils.AddScript(String.Format("{0}Scripts/{1}{2}.js", HttpUtility.UrlPathEncode(relPath), HttpUtility.UrlPathEncode(script), DebugMode ? Utils.DebugSuffix : ""), false, Page);
                        }
                    }
                    // Records ScriptsInHeader while keeping the flags already set for the page.
                    pages[Page.AppRelativeVirtualPath] = (included | IncludedObjects.ScriptsInHeader);
                }
                jsHeaderIncluded = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Inline fallback for header scripts, writing script tags into the control's output
        /// instead of the head.
        /// </summary>
        private void ScriptsHeaderWrite(HtmlTextWriter output)
        {
            if (HttpCommanderControl.jsForHeader == null || HttpCommanderControl.jsForHeader.Length == 0)
            {
                jsHeaderIncluded = true;
                return;
            }
            IncludedObjects included = IncludedObjects.None;
            if (!pages.ContainsKey(Page.AppRelativeVirtualPath) || ((included = pages[Page.AppRelativeVirtualPath]) & IncludedObjects.ScriptsInHeader) == 0)
            {
                foreach (string script in HttpCommanderControl.jsForHeader)
                {
                    if (!String.IsNullOrEmpty(script))
                    {
                        // Each non-empty name is path-encoded and written through
                        // jsHeaderTemplate.
                        output.Write(String.Format(jsHeaderTemplate, HttpUtility.UrlPathEncode(relPath), HttpUtility.UrlPathEncode(script), DebugMode ? Utils.DebugSuffix : ""));
                    }
                }
                pages[Page.AppRelativeVirtualPath] = (included | IncludedObjects.ScriptsInHeader);
            }
            jsHeaderIncluded = true;
        }

        /// <summary>
        /// Head registration happens only for visible controls, and relPath is set first because
        /// every generated URL depends on it.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if(Visible)
            {
                relPath = Utils.VirtualClientPath;
                base.OnPreRender(e);
                // Runs before CSS registration, so the error-handler script precedes the
                // stylesheets in the head.
                ScriptsHeaderInclude();
                CssInclude();
                // Mobile interfaces get a fixed-scale viewport meta tag; the desktop interface
                // does not.
                if(uiToRender != UserInterface.Standard)
                {
                    Utils.AddMeta("viewport", "width=device-width; initial-scale=1.0; maximum-scale=1.0; minimum-scale=1.0; user-scalable=0;",Page);
                }
            }
        }

        /// <summary>
        /// Sets the shared state the later stages read; SetOptions and SetLang run before
        /// GetUiToRender and before any localized text is produced.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Clears this page's resource flags when the page unloads.
            Page.Unload += new EventHandler(Page_Unload);
            SetOptions();
            // Resets the localization manager and current language before markup is built from
            // localized strings.
            SetLang();
            uiToRender = GetUiToRender();
            // Replaces the global account manager only when it is not already a
            // SimpleAccountManager, so several instances reuse one.
            if (UsedByIndirectSite && !(Utils.AccountsManager is SimpleAccountManager))
            {
                Utils.ConcreteSimpleAccountManager = new SimpleAccountManager();
                Utils.AccountsManager = Utils.ConcreteSimpleAccountManager;
            }
            // Markup-defined folders switch the global folder manager to SimpleFolderManager,
            // creating it only if another type is active.
            if (Folders != null && Folders.Count > 0)
            {
                if (!(Utils.FoldersManager is SimpleFolderManager))
                {
                    Utils.ConcreteSimpleFolderManager = new SimpleFolderManager();
                    Utils.FoldersManager = Utils.ConcreteSimpleFolderManager;
                }
                foreach(Folder folder in Folders)
                {
                    // Every listed folder is handed to the folder manager on each OnInit.
                    Utils.FoldersManager.AddFolder(folder);
                }
            }
        }

        /// <summary>
        /// Writes the loading overlay shown until the client script starts; only the desktop
        /// interface adds the preloaded images, and only for the first instance on a page.
        /// </summary>
        private void RenderLoadingMask(HtmlTextWriter output)
        {
            string imgHtml = string.Empty;
            if (uiToRender == UserInterface.Standard)
            {
                IncludedObjects included = IncludedObjects.None;
                // The Images flag ensures the image block from Utils.WriteLoadedImages appears
                // once per page.
                if (!pages.ContainsKey(Page.AppRelativeVirtualPath) || ((included = pages[Page.AppRelativeVirtualPath]) & IncludedObjects.Images) == 0)
                {
                    imgHtml = Utils.WriteLoadedImages();
                    pages[Page.AppRelativeVirtualPath] = (included | IncludedObjects.Images);
                }
            }
            // Placeholder order follows loadingTemplate; the "-embed" class suffix is used when
            // not stretched to the screen, and the timeout script only when UsedByIndirectSite is
            // true.
            output.Write(String.Format(loadingTemplate, ID, ResizeToScreen ? string.Empty : "-embed", (UsedByIndirectSite ? String.Format(HttpCommanderControl.scriptTemplate, Utils.GetSetTimeOutScript(ID)) : string.Empty), Utils.LocalizationsManager.GetString("CommonNoScript"), HttpUtility.UrlPathEncode(relPath), Utils.LocalizationsManager.GetString("CommonApplicationLoading"), Utils.GetReloginLoadMaskHref(ID, UsedByIndirectSite), imgHtml));
        }

        /// <summary>
        /// Emits the per-instance init call; settings equal to their defaults are left out of the
        /// object literal.
        /// </summary>
        private void InitScriptWrite(HtmlTextWriter output)
        {
            // With ID "fm", DebugMode and Modal both true and nothing else set, the literal
            // becomes id: "fm", debugmode: true, modal: true, each extra entry on its own line.
            output.Write(string.Format(initScriptTemplate,
                    ID, //id
                    (
                        (DebugMode ? (",\r\n        debugmode: true") : string.Empty) + //debugmode
                        (ResizeToScreen ? (",\r\n        resizeToScreen: true") : string.Empty) + //resizeToScreen
                        (!UsedByIndirectSite ? (",\r\n        control: false") : string.Empty) + //control
                        (HandleErrors ? (",\r\n        handleErrors: true") : string.Empty) + //handleErrors
                        (Resizable ? (",\r\n        resizable: true") : string.Empty) + //resizable
                        (Draggable ? (",\r\n        draggable: true") : string.Empty) + //draggable
                        (ShowHideIcon ? (",\r\n        showHideIcon: true") : string.Empty) + //showHideIcon
                        (!ShowOnLoad ? (",\r\n        showOnLoad: false") : string.Empty) + //showOnLoad
                        (Modal ? (",\r\n        modal: true") : string.Empty) + //modal
                        (!string.IsNullOrEmpty(this.Page.Request.QueryString["path"]) ? (",\r\n        defaultPath: \"" + Utils.PrepareLiteralString(this.Page.Request.QueryString["path"]) + "\"") : string.Empty))
                )
            );
        }

        /// <summary>
        /// Writes the shared script block once per page and then this instance's init script every
        /// time, so each control on the page gets its own variable.
        /// </summary>
        private void ScriptsWrite(HtmlTextWriter output)
        {
            IncludedObjects included = IncludedObjects.None;
            if (!pages.ContainsKey(Page.AppRelativeVirtualPath) || ((included = pages[Page.AppRelativeVirtualPath]) & IncludedObjects.Scripts) == 0)
            {
                // Desktop scripts are the default; the two mobile interfaces replace them.
                string template = scriptsTemplate;
                switch(uiToRender)
                {
                    case UserInterface.Sencha:
                        template = scriptsSenchaTouchTemplate;
                        break; 
                    case UserInterface.Jquery:
                        template = scriptsJqueryMobileTemplate;
                        break; 
                }
                // An absolute base path is sent as the referrer; otherwise the app-relative path
                // of the executing page is sent.
                string referrer = HttpUtility.UrlEncode(Utils.IsAbsoluteUrl(relPath) ? relPath : base.Context.Request.AppRelativeCurrentExecutionFilePath);
                // The base path is path-encoded for src attributes but fully URL-encoded for the
                // relPath query value.
                output.Write(string.Format(template, HttpUtility.UrlPathEncode(relPath), DebugMode ? Utils.DebugSuffix : string.Empty, referrer, HttpUtility.UrlEncode(relPath)));
                // Only the desktop interface loads the main application script through
                // JavaScriptIncludes.
                if(uiToRender == UserInterface.Standard)
                {
                    output.Write(JavaScriptIncludes.Instance.IncludeMainJsScript(DebugMode, relPath));
                }
                // Set before the jQuery Mobile markup is written, so that skeleton is also emitted
                // once per page.
                pages[Page.AppRelativeVirtualPath] = (included | IncludedObjects.Scripts);
                if (uiToRender == UserInterface.Jquery)
                {
                    WriteJQueryMobileMarkup(output);
                }
            }
            // Called outside the once-per-page block so every instance is initialized.
            InitScriptWrite(output);
        }

        /// <summary>
        /// Checks that the widget files exist under an app-relative (~) install path and renders an
        /// error div if not; it returns true when the error was written, and non-~ paths are not
        /// checked.
        /// </summary>
        private bool CheckVirtualPath(HtmlTextWriter output)
        {
            if(Utils.VirtualASPPath.StartsWith("~"))
            {
                // Maps the app-relative path to a physical folder for the existence tests.
                string physPath = HostingEnvironment.MapPath(Utils.VirtualASPPath);
                string suffix = DebugMode ? Utils.DebugSuffix : string.Empty;
                // The probe file depends on interface and debug mode; e.g. the jQuery Mobile
                // interface in debug mode checks Scripts\mobile\jquery\jquery plus the debug
                // suffix and .js.
                string testFile = @"Scripts\ext-base"+suffix+".js";
                switch(uiToRender)
                {
                    case UserInterface.Jquery:
                        testFile = @"Scripts\mobile\jquery\jquery" + suffix + ".js";
                        break;
                    case UserInterface.Sencha:
                        testFile = @"Scripts\mobile\sencha\sencha-touch" + suffix + ".js";
                        break;
                }
                // Both the folder and the probe file must exist; either missing triggers the error
                // output.
                if (!(Directory.Exists(physPath) && File.Exists(Path.Combine(physPath, testFile))))
                {
                    output.AddStyleAttribute(HtmlTextWriterStyle.Color, "Red");
                    output.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
                    output.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "1.1em");
                    output.RenderBeginTag(HtmlTextWriterTag.Div);
                    // Shows the configured path from user settings next to the mapped physical
                    // path, both HTML-encoded.
                    output.Write(String.Format(HttpCommanderControl.incorrectVirtualPathTemplate, HttpUtility.HtmlEncode(Utils.UserSettings.Main.VirtualHttpCommanderPath.Value), HttpUtility.HtmlEncode(physPath)));
                    output.RenderEndTag();
                    // True tells RenderControl to close its outer div and stop rendering.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks the interface language: a non-empty htclang cookie wins over the Language
        /// property, and the result is written back as the cookie.
        /// </summary>
        private void SetLang()
        {
            string configLanguage = null;
            // Every link in the chain is null-checked because this runs during OnInit, where the
            // current context or the cookie may be absent.
            if (HttpContext.Current != null && HttpContext.Current.Request != null && HttpContext.Current.Request.Cookies["htclang"] != null && !string.IsNullOrEmpty(HttpContext.Current.Request.Cookies["htclang"].Value))
            {
                string htclang = HttpContext.Current.Request.Cookies["htclang"].Value;
                string htclang64 = HttpUtility.UrlDecode(htclang);
                // The cookie value is URL-decoded first and then decoded from Base64 by
                // Utils.DecodeFrom64.
                configLanguage = Utils.DecodeFrom64(htclang64);
            }
            // Nulling the manager lets the next access pick up the newly set language.
            Utils.LocalizationsManager = null;
            Utils.CurrentLanguage = !string.IsNullOrEmpty(configLanguage) ? configLanguage : Language;
            // Writes the chosen language back so later requests use it.
            Utils.SetLanguageCookie(Utils.CurrentLanguage);
        }

        #endregion PRIVATE

        #region PROTECTED

        /// <summary>
        /// Renders everything inside one outer div; an invisible control writes nothing, and the
        /// loading mask, scripts and init call follow in a fixed order.
        /// </summary>
        public override void RenderControl(HtmlTextWriter output)
        {
            if(Visible)
            {
                // Modal positioning applies only to the embedded window; a control stretched to
                // the screen gets no positioning styles.
                if(!ResizeToScreen)
                {
                    if (Modal)
                    {
                        output.AddStyleAttribute(HtmlTextWriterStyle.Position, "absolute");
                        output.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
                        output.AddStyleAttribute(HtmlTextWriterStyle.ZIndex, "2");
                    }
                }
                // Outer div opened here; every exit path below closes it.
                output.RenderBeginTag(HtmlTextWriterTag.Div);
                // On a bad install path only the error message is rendered, inside the outer div.
                if (CheckVirtualPath(output))
                {
                    output.RenderEndTag();
                    return;
                }
                // Fallbacks for when OnPreRender could not register header scripts or CSS, such as
                // a page without a head.
                if (!jsHeaderIncluded)
                {
                    ScriptsHeaderWrite(output);
                }
                if (!cssIncluded)
                {
                    CssWrite(output);
                }
                // ID must be set before the inner div and loading mask use it, since both emit it
                // to the client.
                if (string.IsNullOrEmpty(ID))
                {
                    ID = ClientID;
                }
                // The sized and positioned inner div exists only in embedded mode; a control
                // stretched to the screen puts the mask directly in the outer div.
                if (!ResizeToScreen)
                {
                    output.AddAttribute(HtmlTextWriterAttribute.Id, ID);
                    // A control hidden at load is rendered with display:none; the client script is
                    // then responsible for showing it.
                    if (!ShowOnLoad)
                    {
                        output.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
                    }
                    // The value includes "!important" so page styles cannot override the relative
                    // positioning.
                    output.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative !important");
                    output.AddStyleAttribute(HtmlTextWriterStyle.Width, (Width > 0 ? Width.ToString() : "800") + "px");
                    output.AddStyleAttribute(HtmlTextWriterStyle.Height, (Height > 0 ? Height.ToString() : "600") + "px");
                    output.RenderBeginTag(HtmlTextWriterTag.Div);
                }
                // The loading mask sits inside the sized div in embedded mode.
                RenderLoadingMask(output);
                if (!ResizeToScreen)
                {
                    output.RenderEndTag();
                }
                // Scripts come after the mask so the markup they look up is already in the page.
                ScriptsWrite(output);
                // Closes the outer div opened before the path check.
                output.RenderEndTag();
            }
        }

        #endregion PROTECTED

        #region EVENTS

        /// <summary>
        /// Removes this page's flags from the request-scoped dictionary, so a later execution of
        /// the same page path within the request emits its resources again.
        /// </summary>
        private void Page_Unload(object sender, EventArgs e)
        {
            if (pages.ContainsKey(Page.AppRelativeVirtualPath))
            {
                pages.Remove(Page.AppRelativeVirtualPath);
            }
        }

        #endregion  EVENTS
    }
}//namespace
