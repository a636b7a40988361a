/*
 * Reads data files under a root folder and lists them as paths relative to that root, so ReadText
 * accepts them again.
 */
using System.Collections.Generic;
using System.IO;

namespace HeroesHaveJobs.Core.Data
{
    /// <summary>Reads a data tree from a directory on disk.</summary>
    public sealed class DirectoryDataSource : IDataSource
    {
        private readonly string root;

        public DirectoryDataSource(string root) => this.root = root;

        public string ReadText(string relativePath) =>
            File.ReadAllText(Path.Combine(root, relativePath));

        public IEnumerable<string> ListFiles(string relativeDirectory, string searchPattern)
        {
            var files = Directory.GetFiles(Path.Combine(root, relativeDirectory), searchPattern);
            // Directory.GetFiles guarantees no order. Ordinal sorting makes the listing, and so
            // the dungeon load order, the same everywhere.
            System.Array.Sort(files, System.StringComparer.Ordinal);
            foreach (var f in files) yield return Path.Combine(relativeDirectory, Path.GetFileName(f));
        }
    }
}
