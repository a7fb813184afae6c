/*
 * Names three product modes: Batch, Server and Online.
 */
namespace Alnotor.MobileSMARTS.Desktop
{
    public enum ProductsMode
    {
        Batch,
        Server,
        Online
    }
}
