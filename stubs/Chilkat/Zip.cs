// Stand-in for Chilkat (chilkat-x64 / ChilkatDnCore): Chilkat.Zip, the members this project
// calls, over System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Chilkat
{
    /// <summary>
    /// Collects entry names and source file paths from the append calls, reading no file until
    /// WriteZipAndClose creates the archive anew.
    /// </summary>
    public class Zip
    {
        private string _path;
        private readonly List<KeyValuePair<string, string>> _entries = new List<KeyValuePair<string, string>>();

        public string LastErrorText { get; private set; } = "";

        /// <summary>Starts a new, empty archive to be written at zipFilePath.</summary>
        public bool NewZip(string zipFilePath)
        {
            _path = zipFilePath;
            _entries.Clear();
            return true;
        }

        /// <summary>Adds a file, or a folder with everything in it; with saveExtraPath false the
        /// entry names are relative to the item's own folder.</summary>
        public bool AppendOneFileOrDir(string fileOrDirPath, bool saveExtraPath)
        {
            if (File.Exists(fileOrDirPath))
            {
                _entries.Add(new KeyValuePair<string, string>(saveExtraPath ? fileOrDirPath.TrimStart('/', '\\') : Path.GetFileName(fileOrDirPath), fileOrDirPath));
                return true;
            }
            if (Directory.Exists(fileOrDirPath))
            {
                string root = saveExtraPath ? "" : Path.GetDirectoryName(Path.GetFullPath(fileOrDirPath).TrimEnd('/', '\\'));
                foreach (string f in Directory.GetFiles(fileOrDirPath, "*", SearchOption.AllDirectories))
                {
                    string name = saveExtraPath ? f.TrimStart('/', '\\') : Path.GetFullPath(f).Substring(root.Length).TrimStart('/', '\\');
                    _entries.Add(new KeyValuePair<string, string>(name.Replace('\\', '/'), f));
                }
                return true;
            }
            LastErrorText = "AppendOneFileOrDir: not found: " + fileOrDirPath;
            return false;
        }

        public bool WriteZipAndClose()
        {
            try
            {
                if (File.Exists(_path))
                    File.Delete(_path);
                using (var zip = ZipFile.Open(_path, ZipArchiveMode.Create))
                    foreach (var e in _entries)
                        zip.CreateEntryFromFile(e.Value, e.Key);
                _entries.Clear();
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }
    }
}
