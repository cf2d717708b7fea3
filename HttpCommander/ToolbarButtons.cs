/*
 * Defines allow/deny restriction values, double-click actions and tree panel states. Toolbar
 * buttons are power-of-two flags, so a layout combines them in one value; for example,
 * Logo|Refresh|Logout = 1+4+256 = 261.
 */
using System;
using System.Web;

namespace HttpCommander
{
    public enum RestrictionType
    {
        [Newtonsoft.Json.JsonProperty("allow")]
        Allow,
        [Newtonsoft.Json.JsonProperty("deny")]
        Deny
    }
    public enum DoubleClickActions
    { Showmenu, Download, Nothing }

    public enum TreePanelState
    { Disabled, Always, Enabled }

    [Flags]
    public enum ToolbarButtons
    {
        None = 0,
        Logo = 1,
        Folders = 2,
        Refresh = 4,
        Search = 8,
        FileMenu = 16,
        Upload = 32,
        Administration = 64,
        Settings = 128,
        Logout = 256,
        Help = 512,
        Separator = 1024
    }
}
