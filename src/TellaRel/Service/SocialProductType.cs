/*
 * Names of the social subscription product types, as lowercase identifiers.
 */
namespace TellaRel.Service
{
	public enum SocialProductType
	{
		plus,
		plus_home,
		plus_premier,
		plus_family
	}
}
