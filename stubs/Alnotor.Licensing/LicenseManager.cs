// Stand-in for the platform's licence library (Alnotor.Licensing): the licence check is not rebuilt.
// It always refuses: no licensed device is ever found.
namespace Alnotor.Licensing
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Лицензированное устройство
    /// </summary>
    public class LicensedDevice
    {
        /// <summary>
        /// Дата окончания поддержки
        /// </summary>
        public DateTime SupportUntilDate { get; set; }
    }

    public static class LicenseManager
    {
        public enum DeviceType
        {
            AllClients
        }

        /// <summary>
        /// Лицензированные устройства приложения в папках лицензий: заглушка не находит ни одного
        /// </summary>
        public static List<LicensedDevice> GetLicensedDevices(string[] licenseFolders, string appId, DeviceType deviceType)
        {
            return new List<LicensedDevice>();
        }
    }
}
