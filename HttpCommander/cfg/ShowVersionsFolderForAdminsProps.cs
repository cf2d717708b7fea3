/*
 * Flag class with an empty body on top of BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
    [Comment("Show or hide versions folders for administrators.")]
    public class ShowVersionsFolderForAdminsProps : BoolDefaultTrueProp{}
}
