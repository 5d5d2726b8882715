/*
 * Keeps one tile object per tile id, showing a blank image until the tile's file is found on disk
 * under the main window's TileRoot. A tile not on disk is fetched on request from the
 * OpenStreetMap tile server, saved under the same relative path, then loaded from that file. Id
 * serves as both the URL path and the relative file path, with backslashes turned into slashes for
 * the URL.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace OSM2Airport
{
    public class OSMTile : INotifyPropertyChanged
    {
        /// <summary>
        /// Init adds each id once, so repeated calls for an id return the same object.
        /// </summary>
        public static Dictionary<string, OSMTile> Cache = new Dictionary<string, OSMTile>();

        private static BitmapImage BlankTile = new BitmapImage(new Uri(Environment.CurrentDirectory + "\\blank.png"));

        public event PropertyChangedEventHandler? PropertyChanged;

        public static OSMTile Init(string id)
        {
            if (!Cache.ContainsKey(id)) {
                OSMTile tile = new OSMTile { Id = id, ImageSource = BlankTile };
                Cache.Add(id, tile);
                tile.CacheTest();
                return tile;
            }
            else
                return Cache[id];
        }

        public string Id { get; set; }

        private bool isTileLoaded = false;
        public bool IsTileLoaded { get { return isTileLoaded; } set { isTileLoaded = value; NotifyPropertyChanged("IsTileLoaded"); } }

        private ImageSource imageSource;
        /// <summary>
        /// The setter raises no change event; bindings learn of a new image through IsTileLoaded.
        /// </summary>
        public ImageSource ImageSource { get => imageSource; set => imageSource = value; }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private void LoadTileFromCache()
        {
            // File exists, load it in
            System.Uri uri = new System.Uri(MainWindow.Main?.TileRoot + Id);
            BitmapImage bitmap = new BitmapImage(uri);
            ImageSource = bitmap;
            IsTileLoaded = true;
        }

        /// <summary>
        /// The caller cannot await this; the image changes only if download and save both succeed.
        /// </summary>
        async public void HitTile()
        {
            if (await LoadTileFromServer())
            {
                LoadTileFromCache();
            }
        }

        /// <summary>
        /// Any failure, including a non-success status, unreadable image data or a write error,
        /// returns false and leaves the blank image.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> LoadTileFromServer()
        {
            string url = @"https://tile.openstreetmap.org";
            try
            {
                using System.Net.Http.HttpResponseMessage response = await MainWindow.httpclient.GetAsync(url + Id?.Replace("\\", "/"));
                response.EnsureSuccessStatusCode();

                using System.Drawing.Image image = System.Drawing.Image.FromStream(await response.Content.ReadAsStreamAsync());
                var fullPath = MainWindow.Main?.TileRoot + Id;

                if (fullPath != null && !Directory.Exists(Path.GetDirectoryName(fullPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                }

                image.Save(fullPath);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void CacheTest()
        {
            // Without a TileRoot the tile stays blank.
            if (MainWindow.Main?.TileRoot == null) return;

            // Do we already have the file in our cache?
            if (File.Exists(MainWindow.Main.TileRoot + Id))
            {
                LoadTileFromCache();
            }

        }
    }
}
