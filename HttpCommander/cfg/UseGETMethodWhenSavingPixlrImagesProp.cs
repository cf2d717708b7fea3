/*
 * Hidden switch inheriting storage and default from BoolDefaultTrueProp.
 */
namespace HttpCommander.cfg
{
	[Comment("If set to 'true', when you save images from Pixlr will be used request method GET, otherwise - POST.")]
	[HiddenAttribute]
	public class UseGETMethodWhenSavingPixlrImagesProp : BoolDefaultTrueProp { }
}
