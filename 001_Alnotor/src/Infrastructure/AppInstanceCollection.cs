/*
 * A list of registered bases with three lookups: by exact id, by name ignoring case, and by folder
 * after both paths are normalized to full form without trailing separators.
 */
namespace Alnotor.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Список баз
    /// </summary>
    public class AppInstanceCollection : List<AppInstance>
    {
        public AppInstanceCollection()
        { }

        public AppInstanceCollection(IEnumerable<AppInstance> items) : base(items)
        { }

        public AppInstance FindById(string id)
        {
            // The id comparison is ordinal and case-sensitive; returns null when nothing matches.
            return this.FirstOrDefault(i => i.Id == id);
        }

        public AppInstanceCollection FindByName(string name)
        {
            // Returns a new collection, possibly empty; GenerateUniqueAppInstanceName relies on
            // its count.
            return new AppInstanceCollection(this.Where(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// База по её папке; inside - также по папке внутри папки базы (панель управления запускается из «база/Control Panel»)
        /// </summary>
        public AppInstance FindByFolder(string folder, bool inside)
        {
            var path = Normalize(folder);
            return this.FirstOrDefault(i =>
            {
                if (string.IsNullOrEmpty(i.Folder))
                    return false;
                var own = Normalize(i.Folder);
                // The separator appended to the base path stops a sibling such as "Base2" from
                // matching "Base"; with inside true, "Base\Control Panel" matches "Base".
                return string.Equals(own, path, StringComparison.OrdinalIgnoreCase) ||
                       inside && path.StartsWith(own + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            });
        }

        private static string Normalize(string folder)
        {
            // GetFullPath resolves relative parts against the current directory, and trimming
            // separators makes "C:\Bases\A\" equal to "C:\Bases\A".
            return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
