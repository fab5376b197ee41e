/*
 * Holds fixed link targets for the installer: one website address and five Instagram profile
 * addresses, kept as compile-time constants.
 */
namespace SaludVisual.Installer;

/// <summary>
/// Enlaces del instalador Salud Visual™.
/// </summary>
internal static class InstallerPartnerContent
{
    /// <summary>
    /// Being const, each value is inlined into compiled callers, so a change only takes effect once
    /// they are rebuilt.
    /// </summary>
    public const string VelleriaWeb = "https://brand-site.example/";
    public const string InstagramVelleria = "https://www.instagram.com/brand_account/";
    public const string InstagramLanveRix = "https://www.instagram.com/partner_collective/";
    public const string InstagramValriBex = "https://www.instagram.com/partner_person_a/";
    public const string InstagramSamuUrl = "https://www.instagram.com/partner_person_b/";
    public const string InstagramCoralUrl = "https://www.instagram.com/partner_person_c/";
}
