/*
 * Lists exchange connection kinds; Unknown is the enum's zero value.
 */
namespace Alnotor.MobileSMARTS.Desktop
{
    public enum ConnectionType
    {
        Unknown,
        OneC,          
        OLE_COM,      
        TXT_CSV,       
        REST,
        BITRIX,
        FRONTOL,
    }
}
