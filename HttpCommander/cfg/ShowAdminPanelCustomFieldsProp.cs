/*
 * Hidden flag whose value handling comes entirely from BoolDefaultFalseProp.
 */
namespace HttpCommander.cfg
{
    [Comment("Show (true) or hide (false) custom fields in Admin Panel's forms.")]
    [HiddenAttribute]
    public class ShowAdminPanelCustomFieldsProp : BoolDefaultFalseProp { }
}
