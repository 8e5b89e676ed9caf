/*
 * Tests SettingsStore saving and loading objects by key through a FolderSettingsBackend, export
 * and import to an explicit path, and how SettingsLocation picks a shared or default folder.
 * TestFiles supplies the temporary folder Dir.
 */
using System;
using System.IO;
using Allevo.Core.Settings;
using Microsoft.Win32;
using Xunit;

namespace Allevo.Core.Tests
{
    public class SettingsTests : TestFiles
    {
        public class Prefs
        {
            /// <summary>
            /// These defaults are what a missing or corrupt entry must give back.
            /// </summary>
            public string Folder { get; set; } = "default";
            public int Count { get; set; } = 3;
        }

        [Fact]
        public void SaveThenLoadThroughFolderBackend()
        {
            var backend = new FolderSettingsBackend(PathOf("store"));
            SettingsStore.Save(backend, "prefs", new Prefs { Folder = "first", Count = 1 });
            // The second save replaces the first, and the backslash and Turkish letters survive
            // the round trip.
            SettingsStore.Save(backend, "prefs", new Prefs { Folder = "C:\\Çizimler", Count = 9 });
            var loaded = SettingsStore.Load<Prefs>(backend, "prefs");
            Assert.Equal("C:\\Çizimler", loaded.Folder);
            Assert.Equal(9, loaded.Count);
            // A key that was never saved loads as a new Prefs with its defaults.
            Assert.Equal("default", SettingsStore.Load<Prefs>(backend, "never-saved").Folder);
        }

        [Fact]
        public void CorruptFileGivesDefaults()
        {
            var backend = new FolderSettingsBackend(Dir);
            // Key "prefs" is read from prefs.json in the backend folder; the truncated JSON gives
            // defaults instead of an exception.
            File.WriteAllText(PathOf("prefs.json"), "{ \"Count\": ");
            var loaded = SettingsStore.Load<Prefs>(backend, "prefs");
            Assert.Equal("default", loaded.Folder);
            Assert.Equal(3, loaded.Count);
        }

        [Fact]
        public void ExportThenImport()
        {
            string path = PathOf("export.json");
            SettingsStore.Export(new Prefs { Folder = "shared", Count = 5 }, path);
            var imported = SettingsStore.Import<Prefs>(path);
            Assert.Equal("shared", imported.Folder);
            Assert.Equal(5, imported.Count);
            // Unlike Load, Import throws when the file does not exist.
            Assert.ThrowsAny<Exception>(() => SettingsStore.Import<Prefs>(PathOf("missing.json")));
        }

        [Fact]
        public void ResolveUsesSharedFolderOnlyWhenItExists()
        {
            // A GUID-based product name gives a registry key no other run has used.
            string product = "TEST" + Guid.NewGuid().ToString("N");
            try
            {
                // The shared folder does not exist, so Resolve falls back to DefaultFolder.
                SettingsLocation.SetSharedFolder(product, PathOf("not-there"));
                var fallback = (FolderSettingsBackend)SettingsLocation.Resolve(product);
                Assert.Equal(SettingsLocation.DefaultFolder(product), fallback.Folder);

                SettingsLocation.SetSharedFolder(product, Dir);
                Assert.Equal(Dir, ((FolderSettingsBackend)SettingsLocation.Resolve(product)).Folder);
            }
            finally
            {
                SettingsLocation.SetSharedFolder(product, null);
                // Passing false keeps cleanup from throwing when the key was never created.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\VeltaVio\" + product, false);
            }
        }
    }
}
