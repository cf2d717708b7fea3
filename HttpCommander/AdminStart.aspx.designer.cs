namespace HttpCommander
{
    public partial class AdminStart
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead adminStartHead;

        protected global::System.Web.UI.HtmlControls.HtmlForm adminStartForm;

        protected global::System.Web.UI.WebControls.HyperLink manualLink;

        protected global::System.Web.UI.WebControls.HyperLink usersmanualLink;

        protected global::System.Web.UI.WebControls.HyperLink diagnosticsLink;

        protected global::System.Web.UI.WebControls.HyperLink adminPanelLink;

        protected global::System.Web.UI.WebControls.Label adminPanelExtra;

        protected global::System.Web.UI.WebControls.HyperLink defaultLink;

        protected global::System.Web.UI.WebControls.Label defaultLinkExtra;

        protected global::System.Web.UI.WebControls.HyperLink HyperLink1;

        protected global::System.Web.UI.WebControls.HyperLink mobileLink1;

        protected global::System.Web.UI.WebControls.HyperLink mobileLink2;
    }
}
