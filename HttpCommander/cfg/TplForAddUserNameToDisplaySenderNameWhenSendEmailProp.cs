/*
 * Overrides the StringProp value with a default containing a {0} placeholder; the setter stores
 * any input, including empty text, without the blank check that EMailFromNameProps applies.
 */
using System.Configuration;

namespace HttpCommander.cfg
{
    [Comment("Templated string for add user name to diplay sender name when send email.")]
    public class TplForAddUserNameToDisplaySenderNameWhenSendEmailProp : StringProp
    {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "Email from {0}")]

        public override string Value
        {
            get { return (string)GetPropertySafe("value"); }
            set { this["value"] = value; }
        }
    }

}
