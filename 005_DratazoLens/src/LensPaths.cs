using System.IO;
using System.Windows;
using Dratazo.Common;

namespace Dratazo.Lens
{
    /// <summary>Where Lens keeps its catalog, thumbnails, presets and export settings. The
    /// self-test points it at a folder of its own, which is test mode.</summary>
    public static class LensPaths
    {
        static string _override;

        public static bool TestMode { get { return _override != null; } }

        public static string DataDir
        {
            get
            {
                if (_override == null) return Theme.DataDir("Lens");
                Directory.CreateDirectory(_override);
                return _override;
            }
        }

        public static string DefaultCatalog { get { return Path.Combine(DataDir, "My Photos.cwlens"); } }

        /// <summary>null goes back to the user's own data folder.</summary>
        public static void Override(string dir) { _override = dir; }
    }

    public static class FolderPicker
    {
        /// <summary>The system folder dialog; null on cancel.</summary>
        public static string Pick(Window owner, string title, string startFolder)
        {
            var d = new Microsoft.Win32.OpenFolderDialog { Title = title };
            if (!string.IsNullOrEmpty(startFolder) && Directory.Exists(startFolder)) d.InitialDirectory = startFolder;
            return d.ShowDialog(owner) == true ? d.FolderName : null;
        }
    }
}
