/*
 * Keeps the registry of bases as an XML file in the platform folder, with each manager holding its
 * own cached copy. Reads go through GetAppInstances, which loads the file on first use, on
 * request, or when the platform folder path changes. Add and remove edit the cached list in place
 * and then write the whole list back. A static lock serializes loading and saving across all
 * managers in the process. The class also makes base names unique and lists the templates in the
 * templates folder.
 */
namespace Alnotor.Infrastructure
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// Реестр баз Mobile SMARTS этого ПК (файл в папке платформы). Каждый экземпляр держит свой список:
    /// перечитывание реестра другим экземпляром не подменяет объекты, которые правит и сохраняет этот
    /// </summary>
    public class AppsManager
    {
        public const string FileName = "AppInstances.xml";

        /// <summary>
        /// Static, so all managers share one lock even though each has its own cache. The lock is
        /// reentrant, which lets AddInstance call GetAppInstances and SaveAppInstances while
        /// already holding it.
        /// </summary>
        private static readonly object lockObj = new object();
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(AppInstanceCollection));
        private AppInstanceCollection cache;
        private string cachePath;

        private static string RegistryPath
        {
            get { return Path.Combine(FolderInfo.PlatformDir, FileName); }
        }

        public AppInstanceCollection GetAppInstances(bool refresh)
        {
            lock (lockObj)
            {
                // Reloading whenever RegistryPath differs from the path last loaded keeps the
                // cache tied to the current platform folder; a missing file gives an empty list
                // rather than an error.
                if (cache == null || refresh || cachePath != RegistryPath)
                {
                    cachePath = RegistryPath;
                    cache = new AppInstanceCollection();
                    if (File.Exists(cachePath))
                        using (var stream = File.OpenRead(cachePath))
                            cache = (AppInstanceCollection)serializer.Deserialize(stream);
                }
                // Returns the cached list itself, so callers that modify it change what
                // SaveAppInstances writes.
                return cache;
            }
        }

        public AppInstanceCollection GetAppInstances(string[] appIds)
        {
            // Filters the cached list without reloading it; AppId values must match an entry
            // exactly.
            return new AppInstanceCollection(GetAppInstances(false).Where(i => appIds.Contains(i.AppId)));
        }

        public void AddInstance(AppInstance instance)
        {
            lock (lockObj)
            {
                var list = GetAppInstances(false);
                // Removing by id first turns adding a known id into a replacement, which keeps ids
                // unique in the registry.
                list.RemoveAll(i => i.Id == instance.Id);
                list.Add(instance);
                SaveAppInstances();
            }
        }

        public void RemoveInstance(AppInstance instance)
        {
            lock (lockObj)
            {
                GetAppInstances(false).RemoveAll(i => i.Id == instance.Id);
                SaveAppInstances();
            }
        }

        public void SaveAppInstances()
        {
            lock (lockObj)
            {
                var list = GetAppInstances(false);
                Directory.CreateDirectory(FolderInfo.PlatformDir);
                // Serialized through a UTF-8 string writer so the XML declaration says utf-8,
                // which matches the UTF-8 that File.WriteAllText writes by default.
                File.WriteAllText(RegistryPath, SaveObjectToString(list));
            }
        }

        /// <summary>
        /// Имя, не занятое другой базой: «Имя», «Имя (2)», «Имя (3)»…
        /// </summary>
        public string GenerateUniqueAppInstanceName(string name)
        {
            var list = GetAppInstances(false);
            var result = name;
            // Tries the plain name, then suffixes starting at 2: if "Store" and "Store (2)" exist,
            // the result is "Store (3)". Names compare case-insensitively.
            for (int i = 2; list.FindByName(result).Count > 0; i++)
                result = string.Format("{0} ({1})", name, i);
            return result;
        }

        public string GetTemplatesPath()
        {
            var dir = FolderInfo.GetPlatformTemplatesDir();
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Установленные шаблоны (файлы .mstmpl в папке шаблонов); нечитаемые пропускаются
        /// </summary>
        public List<AppDescriptionTemplateReference> GetAppTemplateList()
        {
            var result = new List<AppDescriptionTemplateReference>();
            // Only the top level of the folder is searched; a template that fails to open or lacks
            // a description is logged and skipped.
            foreach (var file in Directory.GetFiles(GetTemplatesPath(), "*.mstmpl"))
            {
                try
                {
                    result.Add(new AppDescriptionTemplateReference(file));
                }
                catch (System.Exception ex)
                {
                    Log.Write("Ошибка чтения шаблона " + file, ex);
                }
            }
            return result;
        }

        public static string SaveObjectToString(object obj)
        {
            using (var writer = new Utf8StringWriter())
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>
        /// StringWriter reports UTF-16 by default, and XmlSerializer would write that into the
        /// declaration; overriding Encoding makes the declaration say UTF-8.
        /// </summary>
        private class Utf8StringWriter : StringWriter
        {
            public override System.Text.Encoding Encoding
            {
                get { return System.Text.Encoding.UTF8; }
            }
        }
    }
}
