/*
 * Control builder that ignores any literal text between the control's tags.
 */
using System.Web.UI;

namespace HttpCommander
{
    public sealed class HttpCommanderControlBuilder : ControlBuilder
    {
        public override void AppendLiteralString (string s)
        {
            return;
        }
    }
}
