/*
 * Checks the core platform rules through real files under a unique temporary folder. MakeTemplate
 * builds template zip files, and Install installs one and registers it. The tests then cover the
 * instance registry, renaming, settings modes and value types, template install and update rules,
 * the holiday calendar, the update check and port validation. The constructor points the platform
 * folder into that temporary folder. Dispose removes it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Alnotor.Configuration;
using Alnotor.Infrastructure;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alnotor.Tests
{
    /// <summary>
    /// Правила ядра платформы, на которых стоят задачи менеджера баз и панели управления; все файлы во временной папке
    /// </summary>
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance gives each test its own folder, since xUnit creates a fresh
        /// class instance for every test.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "alnotor-tests-" + Guid.NewGuid().ToString("N"));

        public CoreTests()
        {
            // PlatformDir is set on the type, so all tests share it; parallel runs are turned off
            // at assembly level so they don't overwrite each other's value.
            FolderInfo.PlatformDir = Path.Combine(root, "platform");
        }

        public void Dispose()
        {
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        /// <summary>
        /// The zip holds the serialized description (its name is always "Склад") and
        /// Data/version.txt with the version. Tests read that file back to see which template's
        /// files landed in the database folder. A null requiredPlatform means no required platform
        /// version.
        /// </summary>
        internal static string MakeTemplate(string path, string appId, string version, string requiredPlatform = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry(AppDescription.FileName).Open()))
                    w.Write(AppsManager.SaveObjectToString(new AppDescription { AppId = appId, AppName = "Склад", AppVersion = new Version(version), RequiredPlatformVersion = requiredPlatform }));
                using (var w = new StreamWriter(zip.CreateEntry("Data/version.txt").Open()))
                    w.Write(version);
            }
            return path;
        }

        private AppInstance Install(string templatePath, out AppInstanceSettings settings)
        {
            var manager = new AppsManager();
            var template = new AppDescriptionTemplateReference(templatePath);
            var instance = AppInstance.CreateFromTemplate(manager, template, out settings);
            // Keeps only the last reported percent, so the assertion below proves the installation
            // reported progress up to 100.
            int lastPercent = 0;
            Assert.True(template.InstallByTemplate(instance, settings, (p, f) => lastPercent = p, out var callbacks));
            Assert.Equal(100, lastPercent);
            Assert.Null(callbacks);
            // The instance becomes part of the registry only through AddInstance; installing alone
            // does not register it.
            manager.AddInstance(instance);
            return instance;
        }

        [Fact]
        public void RegistryAddsRemovesReloadsAndFindsByInnerFolder()
        {
            var template = MakeTemplate(Path.Combine(root, "t.mstmpl"), "app", "1.0");
            var instance = Install(template, out _);
            var second = Install(template, out _);
            Assert.Equal("Склад", instance.Name);
            // Two installs of one template get different folders, and the second name gets the
            // suffix " (2)".
            Assert.Equal("Склад (2)", second.Name);
            Assert.NotEqual(instance.Folder, second.Folder);

            var reloaded = new AppsManager().GetAppInstances(true);
            Assert.Equal(2, reloaded.Count);
            Assert.Equal(instance.Folder, reloaded.FindById(instance.Id).Folder);
            // A path inside the database folder, ending in a separator, finds the instance with
            // true. The same path without the separator and false gives null. So does a sibling
            // folder name that merely begins with the database folder path (Folder + "x").
            Assert.Equal(second.Id, reloaded.FindByFolder(Path.Combine(second.Folder, "Control Panel") + Path.DirectorySeparatorChar, true).Id);
            Assert.Null(reloaded.FindByFolder(Path.Combine(second.Folder, "Control Panel"), false));
            Assert.Null(reloaded.FindByFolder(second.Folder + "x", true));

            new AppsManager().RemoveInstance(instance);
            reloaded = new AppsManager().GetAppInstances(true);
            Assert.Single(reloaded);
            Assert.Null(reloaded.FindById(instance.Id));
        }

        [Fact]
        public void RenameThroughHeldObjectsSurvivesAnotherManagersReread()
        {
            var id = Install(MakeTemplate(Path.Combine(root, "t.mstmpl"), "app", "1.0"), out _).Id;
            var manager = new AppsManager();
            var held = manager.GetAppInstances(false).FindById(id);
            // Another manager rereads the registry between getting the object and saving it. The
            // rename made through the held object must still be the one saved.
            new AppsManager().GetAppInstances(true);
            held.Name = "Новое имя";
            manager.SaveAppInstances();
            Assert.Equal("Новое имя", new AppsManager().GetAppInstances(true).FindById(id).Name);
        }

        [Fact]
        public void EachModeFallsInOneGroupAndValuesKeepTheirTypes()
        {
            // Each mode and server-settings pair must fall into exactly one of the groups none,
            // local or remote. ConnectionSettings counts as local only when ServerSettings is
            // present.
            var cases = new[]
            {
                (AppInstanceMode.NoServer, true, "none"),
                (AppInstanceMode.ConnectionSettings, true, "local"),
                (AppInstanceMode.ConnectionSettings, false, "remote"),
                (AppInstanceMode.RemoteServer, true, "remote"),
            };
            foreach (var (mode, server, group) in cases)
            {
                var s = new AppInstanceSettings { Mode = mode, ServerSettings = server ? new MainServerSettings() : null };
                Assert.Equal(group == "none", !s.ServerMode);
                Assert.Equal(group == "local", s.LocalServerMode);
                Assert.Equal(group == "remote", s.RemoteServerMode);
            }
            // подключение без настроек сервера остается удаленным после сохранения и загрузки
            new AppInstanceSettings { Mode = AppInstanceMode.ConnectionSettings, ServerSettings = null }.SaveToFolder(root);
            // ConnectionSettings without server settings must still read as remote after a save
            // and load.
            Assert.True(AppInstanceSettings.LoadFromFolder(root).RemoteServerMode);

            var settings = new AppInstanceSettings();
            settings.SetValue("startWizard", true);
            settings.SetValue("ExchangeType", "TXT_CSV");
            settings.SetValue("count", 5);
            settings.SetValue("frontolDatabasePassword", "");
            settings.SaveToFolder(root);
            var loaded = AppInstanceSettings.LoadFromFolder(root);
            Assert.True(loaded.LocalServerMode);
            Assert.True((bool)loaded.LocalGetValue("startWizard"));
            Assert.Equal("TXT_CSV", loaded.TryGetValue("ExchangeType", "") as string);
            // Assert.Equal compares boxed objects here, so 5 must come back as an int, not as a
            // long or a string. The empty password must stay "" rather than become null.
            Assert.Equal(5, loaded.GetValue("count"));
            Assert.Equal("", loaded.GetValue("frontolDatabasePassword"));
            Assert.Equal("", loaded.TryGetValue("missing", ""));

            // папка кэша удаленного подключения, в которую нельзя записать
            File.WriteAllText(Path.Combine(root, "file"), "");
            // The folder lies under an ordinary file, so no directory can be created there. In
            // remote mode the failure surfaces as SaveSettingsProxyCacheException; with default
            // settings it is an IOException or a subclass. Record.Exception returns null when
            // nothing is thrown, and that fails the check.
            var unwritable = new AppInstance { Folder = Path.Combine(root, "file", "cache") };
            Assert.Throws<SaveSettingsProxyCacheException>(() => unwritable.SaveSettings(new AppInstanceSettings { Mode = AppInstanceMode.RemoteServer }));
            Assert.IsAssignableFrom<IOException>(Record.Exception(() => unwritable.SaveSettings(new AppInstanceSettings())));
        }

        [Fact]
        public void TemplateInstallsAndUpdatesOnlyToANewerVersionOfTheSameApp()
        {
            var instance = Install(MakeTemplate(Path.Combine(root, "v1.mstmpl"), "app", "1.0"), out var settings);
            Assert.Equal(new Version(1, 0), instance.GetAppDescription().AppVersion);
            Assert.Equal("1.0", File.ReadAllText(Path.Combine(instance.Folder, "Data", "version.txt")));
            settings.SetValue("ExchangeType", "FRONTOL");
            instance.SaveSettings(settings);

            // The same version, an older version and another application's template must each be
            // refused with a non-empty message. The installed files must stay untouched, as the
            // version.txt check below confirms.
            foreach (var (appId, version) in new[] { ("app", "1.0"), ("app", "0.9"), ("other", "2.0") })
            {
                var t = new AppDescriptionTemplateReference(MakeTemplate(Path.Combine(root, appId + version + ".mstmpl"), appId, version));
                Assert.False(t.UpdateByTemplate(instance, true, false, null, out var refused));
                Assert.False(string.IsNullOrEmpty(refused));
            }
            Assert.Equal("1.0", File.ReadAllText(Path.Combine(instance.Folder, "Data", "version.txt")));

            var newer = new AppDescriptionTemplateReference(MakeTemplate(Path.Combine(root, "v2.mstmpl"), "app", "2.0"));
            Assert.True(newer.UpdateByTemplate(instance, true, false, null, out _));
            Assert.Equal(new Version(2, 0), instance.GetAppDescription().AppVersion);
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(instance.Folder, "Data", "version.txt")));
            // The update replaces the data files but keeps the ExchangeType setting saved before
            // it.
            Assert.Equal("FRONTOL", instance.GetSettings().GetValue("ExchangeType"));
        }

        [Fact]
        public void NewerPlatformRequirementAndMissingDescriptionRefuse()
        {
            // The required platform version 99.0 is above the running one, so installing returns
            // false and CheckRequirements throws. A folder without a description file throws
            // FileNotFoundException on load.
            var template = new AppDescriptionTemplateReference(MakeTemplate(Path.Combine(root, "new.mstmpl"), "app", "1.0", "99.0"));
            var instance = AppInstance.CreateFromTemplate(new AppsManager(), template, out var settings);
            Assert.False(template.InstallByTemplate(instance, settings, null, out _));
            Assert.Throws<NotSupportedException>(() => AppInstance.CheckRequirements(template.AppDescription));
            Assert.Throws<FileNotFoundException>(() => AppDescription.LoadFromFolder(root));
        }

        [Fact]
        public void CalendarTellsWeekendsHolidaysAndMovedWorkingDays()
        {
            // In 2026, 23 February is a Monday, and the calendar's holiday entry makes it a
            // weekend day too. 7 November is a Saturday, and its entry makes it a working day.
            // Sunday 8 November stays a weekend, and Monday 9 November stays a working day.
            var hd = new HollyDays("<calendar year=\"2026\"><day d=\"01.01\" t=\"1\"/><day d=\"02.23\" t=\"1\"/><day d=\"11.07\" t=\"3\"/></calendar>");
            Assert.True(hd.IsHollyDay(new DateTime(2026, 2, 23)));
            Assert.True(hd.IsWeekEnd(new DateTime(2026, 2, 23)));
            Assert.False(hd.IsHollyDay(new DateTime(2026, 2, 24)));
            Assert.True(hd.IsWeekEnd(new DateTime(2026, 11, 8)));
            Assert.False(hd.IsWeekEnd(new DateTime(2026, 11, 7)));
            Assert.False(hd.IsWeekEnd(new DateTime(2026, 11, 9)));

            // Without a calendar only Saturdays and Sundays are weekends, and no date is a
            // holiday.
            var plain = new HollyDays(null);
            Assert.True(plain.IsWeekEnd(new DateTime(2026, 11, 7)));
            Assert.False(plain.IsWeekEnd(new DateTime(2026, 2, 23)));
            Assert.False(plain.IsHollyDay(new DateTime(2026, 1, 1)));
        }

        [Fact]
        public void UpdateCheckFindsTheNewerEntryOnly()
        {
            var running = FolderInfo.PlatformVersion;
            var list = Path.Combine(root, "versions.xml");
            Directory.CreateDirectory(root);
            File.WriteAllText(list, "<Versions>" +
                $"<SoftwareVersionDescription Id=\"{CheckUpdate.PlatformUpdatesId}\" ProductName=\"Mobile SMARTS\" Version=\"{running}\" FilePath=\"old.exe\" />" +
                $"<SoftwareVersionDescription Id=\"app\" Version=\"1.5\" FilePath=\"app15.mstmpl\" />" +
                $"<SoftwareVersionDescription Id=\"app\" Version=\"2.0\" OneCconfigId=\"other\" FilePath=\"app20.mstmpl\" />" +
                "</Versions>");
            // A file URI lets the update check read the local list instead of a network address.
            // The address is set on the type, so it holds for later tests too.
            CheckUpdate.UpdatesAddress = new Uri(list).AbsoluteUri;

            // The platform entry has the running version, which is not newer, so there is no
            // platform update.
            Assert.Null(CheckUpdate.IsPlatformUpdateAvailable());
            // With an empty config id the 2.0 entry, tagged OneCconfigId "other", is skipped and
            // 1.5 is found. The missing ProductName is filled from the argument "Склад". With
            // "other" the 2.0 entry is found, and from version 2.0 nothing newer remains.
            var update = CheckUpdate.IsUpdateAvailableFullInfo("app", new Version(1, 0), "Склад", "");
            Assert.Equal("app15.mstmpl", update.FilePath);
            Assert.Equal("Склад", update.ProductName);
            Assert.Equal("app20.mstmpl", CheckUpdate.IsUpdateAvailableFullInfo("app", new Version(1, 0), "Склад", "other").FilePath);
            Assert.Null(CheckUpdate.IsUpdateAvailableFullInfo("app", new Version(2, 0), "Склад", "other"));
        }

        [Fact]
        public void BusyPortIsMoved()
        {
            // Port 0 makes the system pick a free port. The started listener then holds it, so
            // that port is known to be busy.
            var listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
            try
            {
                var busy = ((IPEndPoint)listener.LocalEndpoint).Port;
                var server = new MainServerSettings();
                server.DataService.Port = busy;
                server.ValidateServersPorts();
                // ValidateServersPorts must move the data service off a port that is already in
                // use. The finally block frees the port even when the assertion fails.
                Assert.NotEqual(busy, server.DataService.Port);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
