/*
 * Picks per-application values from an application description: store and download links, platform
 * support flags and the setup wizard type. The link methods compare AppId with the four Express
 * ids and the four Retail ids. The support flags and the wizard check only the Express ids, and a
 * null description gets the same result as an id in neither group. The only exception is
 * GetWizard, which then returns a wizard without a custom title.
 */
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.Desktop
{
    class AppOptions
    {
        /// <summary>
        /// Ссылка на Google Play
        /// </summary>
        public static string GetPlayLink(AppDescription descr)
        {
            if (descr == null)
                return "https://play.google.com/store/apps/details?id=com.alnotor.android.MobileSMARTS.v3";

            if (descr.AppId == Apps.ExpressMini.Id || descr.AppId == Apps.ExpressBase.Id ||
                descr.AppId == Apps.ExpressAdv.Id || descr.AppId == Apps.Express.Id)
            {
                return "https://play.google.com/store/apps/details?id=com.alnotor.android.MobileSMARTS.v3.Express";
            }

            if (descr.AppId == Apps.RetailMini.Id || descr.AppId == Apps.RetailBase.Id ||
                descr.AppId == Apps.RetailAdv.Id || descr.AppId == Apps.Retail.Id)
            {
                return "https://play.google.com/store/apps/details?id=com.alnotor.android.MobileSMARTS.v3.Retail";
            }

            return "https://play.google.com/store/apps/details?id=com.alnotor.android.MobileSMARTS.v3";
        }

        /// <summary>
        /// Ссылка на ОБНОВЛЕНИЯ Google Play + FTP
        /// </summary>
        public static string GetSiteApkLink(AppDescription descr)
        {
            if (descr == null)
                return "http://www.vendor.example/downloads/MobileSMARTS.v3.apk";

            if (descr.AppId == Apps.ExpressMini.Id || descr.AppId == Apps.ExpressBase.Id ||
                descr.AppId == Apps.ExpressAdv.Id || descr.AppId == Apps.Express.Id)
            {
                return "http://www.vendor.example/downloads/MobileSMARTS.v3.Express.apk";
            }

            if (descr.AppId == Apps.RetailMini.Id || descr.AppId == Apps.RetailBase.Id ||
                descr.AppId == Apps.RetailAdv.Id || descr.AppId == Apps.Retail.Id)
            {
                return "http://www.vendor.example/downloads/MobileSMARTS.v3.Retail.apk";
            }

            return "http://www.vendor.example/downloads/MobileSMARTS.v3.apk";
        }

        /// <summary>
        /// Признак проверки поддержки этого типа приложения
        /// Экспресс значит Wince не поддерживается
        /// </summary>
        public static bool WinCESupported(AppDescription descr)
        {
            if (descr == null)
                return true;

            if (descr.AppId == Apps.ExpressMini.Id || descr.AppId == Apps.ExpressBase.Id ||
                        descr.AppId == Apps.ExpressAdv.Id || descr.AppId == Apps.Express.Id)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Признак проверки поддержки WIN
        /// Экспресс значит не поддерживается
        /// </summary>
        public static bool WinSupported(AppDescription descr)
        {
            if (descr == null)
                return true;

            if (descr.AppId == Apps.ExpressMini.Id || descr.AppId == Apps.ExpressBase.Id ||
                        descr.AppId == Apps.ExpressAdv.Id || descr.AppId == Apps.Express.Id)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Признак проверки поддержки Android
        /// Да - везде
        /// </summary>
        public static bool AndroidSupported(AppDescription descr)
        {
            return true;
        }

        /// <summary>
        /// Express ids get StartWizardExpress; other non-null descriptions get StartWizard. Both
        /// are titled with the application name in quotes, and App.OnStartup shows the result
        /// modally.
        /// </summary>
        public static StartWizard GetWizard(AppDescription descr)
        {
            if (descr == null)
                return new StartWizard();

            if (descr.AppId == Apps.ExpressMini.Id || descr.AppId == Apps.ExpressBase.Id ||
                descr.AppId == Apps.ExpressAdv.Id || descr.AppId == Apps.Express.Id)
            {
                return new StartWizardExpress() { Title = string.Format("Настройка \"{0}\"", descr.AppName) };
            }

            return new StartWizard() { Title = string.Format("Настройка \"{0}\"", descr.AppName) };
        }
    }

}
