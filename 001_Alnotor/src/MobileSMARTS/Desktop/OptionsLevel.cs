/*
 * Two option levels; Default is the enum's zero value.
 */
namespace Alnotor.MobileSMARTS.Desktop
{
    public enum OptionsLevel
    {
        Default,
        Advanced
    }
}
