namespace Alnotor.MobileSMARTS.Desktop
{
}
