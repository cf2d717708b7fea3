/*
 * Holds a list of root paths, rewriting each assignment and the freshly loaded list through
 * VerifyPath.AbsolutePhysicalPathList with GetDefaultValue() passed alongside; reads fall through
 * to the base class.
 */
using System.Collections.Generic;

namespace HttpCommander.cfg
{
	[HiddenAttribute]
	[Comment("The key defines allowed root paths which administrator can share at Admin Panel.")]
	public class AllowedFoldersPathsProp : WhiteSpaceTrimCommaDelimitedValueProp
	{
		public override List<string> Value
		{
			get { return base.Value; }
			set { this["value"] = VerifyPath.AbsolutePhysicalPathList(value, (List<string>)GetDefaultValue()); }
		}

		protected override void PostDeserialize()
		{
			base.PostDeserialize();
			// Values read from the config file skip the overridden setter, so the conversion is
			// applied here as well.
			this["value"] = VerifyPath.AbsolutePhysicalPathList((List<string>)this["value"], (List<string>)GetDefaultValue());
		}
	}
}
