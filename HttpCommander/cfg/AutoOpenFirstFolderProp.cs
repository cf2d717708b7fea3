namespace HttpCommander.cfg
{
	/// <summary>
	/// No members of its own; BoolDefaultTrueProp supplies the value property.
	/// </summary>
	[Comment("The key defines if the content of first root folder should be shown when a user logons. Applyed only if tree view is available.")]
	public class AutoOpenFirstFolderProp : BoolDefaultTrueProp { }
}
