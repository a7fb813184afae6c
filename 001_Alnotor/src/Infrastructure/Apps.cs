/*
 * Constant application ids grouped in nested static classes, so callers write, for example,
 * Apps.Retail.Id and compare it with AppInstance.AppId or put it in the array passed to
 * AppsManager.GetAppInstances. Each edition id extends its product id with a dotted suffix.
 */
namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Идентификаторы приложений (AppId) продуктов Mobile SMARTS
    /// </summary>
    public static class Apps
    {
        public static class RetailMini { public const string Id = "MobileSMARTS.Retail.Mini"; }
        public static class RetailBase { public const string Id = "MobileSMARTS.Retail.Base"; }
        public static class RetailFull { public const string Id = "MobileSMARTS.Retail.Full"; }
        public static class RetailAdv { public const string Id = "MobileSMARTS.Retail.Adv"; }
        public static class Retail { public const string Id = "MobileSMARTS.Retail"; }
        public static class ExpressMini { public const string Id = "MobileSMARTS.Express.Mini"; }
        public static class ExpressBase { public const string Id = "MobileSMARTS.Express.Base"; }
        public static class ExpressAdv { public const string Id = "MobileSMARTS.Express.Adv"; }
        public static class Express { public const string Id = "MobileSMARTS.Express"; }
    }
}
