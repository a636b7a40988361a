using System.Collections.Generic;

namespace HeroesHaveJobs.Core.Data
{
    /// <summary>
    /// Where content is read from. Paths are forward-slash relative paths,
    /// e.g. "data/items.json".
    /// </summary>
    public interface IDataSource
    {
        string ReadText(string relativePath);

        IEnumerable<string> ListFiles(string relativeDirectory, string searchPattern);
    }
}
