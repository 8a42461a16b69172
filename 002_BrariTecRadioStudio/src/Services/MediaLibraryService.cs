using System.Collections.Generic;
using Microsoft.Win32;
using BrariTecRadioStudio.Models;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using System;

namespace BrariTecRadioStudio.Services
{
    /// <summary>
    /// Upravlja bazom pesama u JSON fajlu.
    /// Omogućava dodavanje fajlova i pretragu.
    /// </summary>
    public sealed class MediaLibraryService
    {
        private readonly string _storageFile;
        private readonly List<LibraryTrack> _tracks = new();

        public MediaLibraryService(string storageFile)
        {
            _storageFile = storageFile;
        }

        public IReadOnlyList<LibraryTrack> Tracks => _tracks;

        public int Count => _tracks.Count;

        public void Load()
        {
            // The list is cleared first, so a missing or corrupt file leaves an empty library
            // rather than a stale one.
            _tracks.Clear();
            var path = StoragePathHelper.NormalizePath(_storageFile);
            if (!File.Exists(path)) return;
            try
            {
                var json = File.ReadAllText(path);
                var loaded = JsonSerializer.Deserialize<List<LibraryTrack>>(json);
                if (loaded == null) return;
                foreach (var t in loaded)
                {
                    // Entries without a path are dropped, and the next Save removes them from the
                    // file.
                    if (!string.IsNullOrWhiteSpace(t.FilePath))
                    {
                        // Podaci stavke se osvežavaju iz samog fajla pri učitavanju.
                        t.Refresh();
                        _tracks.Add(t);
                    }
                }
            }
            catch (Exception ex)
            {
                AtomicFile.PreserveCorrupt(path, ex);
            }
        }

        public void Save()
        {
            var path = StoragePathHelper.NormalizePath(_storageFile);
            StoragePathHelper.EnsureParentDirectory(path);
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(_tracks, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Dodaje jedan fajl ako već ne postoji i ako je ispravan audio format.
        /// </summary>
        public bool AddFile(string path)
        {
            if (!File.Exists(path) || !IsAudioFile(path)) return false;
            // A path already in the library is not added again; the comparison ignores case, as
            // Windows paths do.
            if (_tracks.Any(t => t.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase))) return false;
            // AddFile does not save; callers either use AddFiles or call Save themselves.
            _tracks.Add(new LibraryTrack(path));
            return true;
        }

        /// <summary>
        /// Dodaje više fajlova odjednom i čuva bazu samo jednom.
        /// </summary>
        public int AddFiles(IEnumerable<string> files)
        {
            int added = 0;
            foreach (var f in files)
                if (AddFile(f)) added++;
            // The library file is written only if something was actually added.
            if (added > 0) Save();
            return added;
        }

        /// <summary>
        /// Otvara dijalog za dodavanje fajlova.
        /// </summary>
        public int AddFilesFromDialog()
        {
             var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = LanguageManager.FileFilter("Audio fajlovi|*.mp3;*.wav;*.flac;*.aac;*.wma|Svi fajlovi|*.*"),
                Multiselect = true
            };
            if (dialog.ShowDialog() != true) return 0;
            return AddFiles(dialog.FileNames);
        }

        /// <summary>
        /// Dodaje sve pesme iz odabranog foldera.
        /// </summary>
        public int AddFolderFromDialog()
        {
            using var dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() != DialogResult.OK) return 0;
            IEnumerable<string> files;
            try
            {
                // ToList forces the whole recursive walk inside the try, so an access error in any
                // subfolder is caught here rather than later in AddFiles.
                files = Directory
                    .EnumerateFiles(dialog.SelectedPath, "*.*", SearchOption.AllDirectories)
                    .Where(IsAudioFile)
                    .ToList();
            }
            catch
            {
                // Bez prava na neki podfolder uvoze se samo fajlovi iz izabranog foldera.
                files = Directory
                    .EnumerateFiles(dialog.SelectedPath, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(IsAudioFile);
            }
            return AddFiles(files);
        }

        /// <summary>
        /// Vrši pretragu pesama i sortira ih po naslovu.
        /// </summary>
        public List<LibraryTrack> Filter(string query)
        {
            return _tracks
                .Where(t => t.Matches(query))
                .OrderBy(t => t.Title)
                .ToList();
        }

        /// <summary>
        /// Briše pesmu iz baze po FilePath i čuva izmenu.
        /// </summary>
        public bool Remove(string filePath)
        {
            var item = _tracks.FirstOrDefault(t => t.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));
            if (item == null) return false;

            _tracks.Remove(item);
            Save();
            return true;
        }

        private static bool IsAudioFile(string path)
        {
            // The extension check ignores case, so .MP3 and .Mp3 are accepted too.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext is ".mp3" or ".wav" or ".flac" or ".aac" or ".wma";
        }
    }
}
