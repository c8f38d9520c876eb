/*
 * Walks an EnvDTE project's item tree depth-first and lazily yields only the items whose Kind
 * marks them as physical files. Folders and other kinds are descended into but not returned.
 */
using System.Collections.Generic;
using EnvDTE;

namespace EvdaTec.VisualStudio {
    internal static class DteHelpers {
        public static IEnumerable<ProjectItem> GetFileList(Project project) {
            return GetFiles(project.ProjectItems);
        }

        public static string GetFilename(ProjectItem item) {
            return item.Name ?? string.Empty;
        }

        /// <summary>
        /// An item is yielded before its nested items, so files nested under a file come right
        /// after it. A null collection ends that branch.
        /// </summary>
        private static IEnumerable<ProjectItem> GetFiles(ProjectItems items) {
            if (items == null)
                yield break;

            foreach (ProjectItem item in items) {
                if (item.Kind == Constants.vsProjectItemKindPhysicalFile)
                    yield return item;

                foreach (var nested in GetFiles(item.ProjectItems))
                    yield return nested;
            }
        }
    }
}
