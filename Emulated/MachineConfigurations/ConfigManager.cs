/*
 * Loads a machine catalog and a per-family media catalog from JSON, and fetches disk, ROM and
 * program images whose bytes must match an MD5 listed in the catalog. InitializeManager decides
 * once whether a local file cache is used. With the cache on, catalogs are read from files beside
 * the executable and verified images are kept in a cache folder. InitializeMedia records the
 * machine family and replaces the shared media catalog that GetDisk, GetROM, GetProgramFile and
 * the image getters search, so it or InitializeMediaFromJson must run before those lookups.
 * Downloads go through the OnDownloadWebFile handler when one is attached, otherwise through a
 * built-in web client.
 */
using Emulated.MachineConfigurations.Elements;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Emulated.MachineConfigurations
{
    public class ConfigManager
    {
        /// <summary>
        /// Set by InitializeManager. When false, this class neither reads catalogs nor cached
        /// images from disk nor writes anything there, and every image is downloaded.
        /// </summary>
        private bool useFileCache = true;
        private string? _homeFolder = null;
        private string? _cacheFolder = null;

        /// <summary>
        /// Starts as an empty catalog so GetMachine works before any JSON is loaded. It becomes
        /// null if the deserialized JSON is the literal null.
        /// </summary>
        private MachineConfigRoot? _machineConfigRoot = new MachineConfigRoot();

        private const string MachineConfigJSON = "MachineConfig.json";
        /// <summary>
        /// ## is replaced with the machine family, so family ABC gives MediaConfig_ABC.json.
        /// </summary>
        private const string MediaConfigJSON = "MediaConfig_##.json";

        private const string URLBase = @"https://media-store.example/files/";

        /// <summary>
        /// Set by InitializeMedia and read by MachineConfigurator; GetMediaConfigURL returns null
        /// while it is null.
        /// </summary>
        internal string? _machineFamily = null;
        MediaConfig? _mediaConfigRoot = null;


        /// <summary>
        /// A handler receives an empty stream and the image URL and must have written the whole
        /// file into the stream before it returns, because GetImage rewinds and hashes the stream
        /// right afterwards.
        /// </summary>
        public delegate void DownloadWebFile(MemoryStream ms, string url);
        public event DownloadWebFile? OnDownloadWebFile;

        public MediaConfig? MediaConfig { get { return _mediaConfigRoot; } }


        // manage initialization

        public bool InitializeManager(bool useCache)
        {
            // Returns true only when caching is on and the catalog file beside the executable
            // exists and parses. Otherwise the current catalog stays, and JSON can still be
            // supplied through InitializeConfigFromJson.
            useFileCache = useCache;
            if (useFileCache)
            {
                InitializeCacheFolder();
                string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, MachineConfigJSON);
                if (File.Exists(configFile))
                {
                    string jsonInput = File.ReadAllText(configFile);
                    return InitializeConfigFromJson(jsonInput);
                }
            }

            return false;
        }

        public string? GetWebConfigURL()
        {
            return URLBase + MachineConfigJSON;
        }

        public string? GetMediaConfigURL()
        {
            if (_machineFamily == null)
                return null;
            return URLBase + MediaConfigJSON.Replace("##", _machineFamily);
        }

        public void ClearMediaConfig()
        {
            // The lists are emptied in place, so any caller still holding the old MediaConfig
            // reference also sees it empty.
            _machineFamily = null;
            if (_mediaConfigRoot != null)
                _mediaConfigRoot.Clear();
            _mediaConfigRoot = null;
        }

        public MediaConfig? InitializeMedia(string machineFamily)
        {
            ClearMediaConfig();

            if (machineFamily == null)
                return null;

            // The family is recorded before the cache and file checks, so when those return null
            // GetMediaConfigURL can still build the download address for text to pass to
            // InitializeMediaFromJson.
            _machineFamily = machineFamily;

            if (!useFileCache)
                return null;

            var fn = MediaConfigJSON.Replace("##", machineFamily);

            string?  jsonInput = null;

            string confile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fn);

            if (File.Exists(confile))
            {
                jsonInput = File.ReadAllText(confile);
            }
            else
            {
                return null;
            }

            // If parsing fails, _mediaConfigRoot stays null from ClearMediaConfig, so null is
            // returned.
            InitializeMediaFromJson(jsonInput);

            if (_mediaConfigRoot == null)
                return null;

            return _mediaConfigRoot;
        }

        public Disk? GetDiskImage(string id)
        {
            // An unknown id gives null because GetImage accepts null, and casting null yields
            // null.
            return (Disk)GetImage(GetDisk(id));
        }

        public ROMFile? GetROMImage(string id)
        {
            return (ROMFile)GetImage(GetROM(id));
        }

        public ProgramFile? GetProgramImage(string id)
        {
            return (ProgramFile)GetImage(GetProgramFile(id));
        }

        /// <summary>
        /// Hashes the bytes from the cache or from a download and attaches them to the image only
        /// when the hash equals image.MD5. A downloaded file that does not match is neither cached
        /// nor returned.
        /// </summary>
        public BaseImage? GetImage(BaseImage image)
        {
            if (image == null)
                return null;

            bool isCached = false;
            string file = "";

            if (useFileCache && _cacheFolder != null)
            {
                // The expected hash itself is the cache file name, so entries with the same MD5
                // share one file.
                file = Path.Combine(_cacheFolder, image.MD5);

                isCached = File.Exists(file);
            }

            if (isCached)
            {
                // check cache
                MemoryStream ms = new MemoryStream(File.ReadAllBytes(file));
                // Hashing reads the stream to its end, so the stream attached to the image is left
                // positioned at its end.
                var MD5 = CalcMD5(ms);

                if (!string.IsNullOrEmpty(MD5))
                {
                    if (MD5.Equals(image.MD5))
                    {
                        image.SetMemoryStream(ms);
                        return image;
                    }
                }
            }
            else
            {
                // download
                MemoryStream? downloadedFile = null;
                if (this.OnDownloadWebFile != null)
                {
                    downloadedFile = new MemoryStream();
                    OnDownloadWebFile(downloadedFile, image.URL);
                }
                else
                {
                    downloadedFile = DownloadFile(image.URL);
                }

                if (downloadedFile != null)
                {
                    // Rewind so that the hash covers the whole file written by the handler or the
                    // download.
                    downloadedFile.Position = 0;
                    var MD5 = CalcMD5(downloadedFile);

                    if (string.IsNullOrEmpty(MD5) || !MD5.Equals(image.MD5))
                        return null;

                    if (useFileCache)
                    {
                        // ToArray copies the whole buffer whatever the position. A failed write is
                        // ignored, and the image is still returned.
                        SaveStreamToFile(downloadedFile, file);
                    }

                    image.SetMemoryStream(downloadedFile);
                    return image;
                }
            }

            return null;
        }

        private bool SaveStreamToFile(MemoryStream ms, string fname)
        {
            try
            {
                using (FileStream fileStream = new FileStream(fname, FileMode.Create))
                {
                    byte[] msBytes = ms.ToArray();
                    fileStream.Write(msBytes, 0, msBytes.Length);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        internal MemoryStream? DownloadFile(string remotefile)
        {
            try
            {
                using (var webClient = new System.Net.WebClient())
                {
                    // Any exception, such as a network or HTTP error, yields null, and GetImage
                    // then returns null.
                    return new MemoryStream(webClient.DownloadData(remotefile));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private bool WriteStringToFile(string data, string configFile)
        {
            // Writing is switched off along with the cache. I/O errors are logged to the console
            // and reported as false.
            if (!useFileCache)
                return false;
            try
            {
                File.WriteAllText(configFile, data);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error writing to file: {ex.Message}");
                return false;
            }
        }

        private string? CalcMD5(Stream s)
        {
            using (var md5 = MD5.Create())
            {
                var hashBytes = md5.ComputeHash(s);

                // Convert to hex string
                var sBuilder = new System.Text.StringBuilder();
                foreach (byte b in hashBytes)
                {
                    // x2 writes two lowercase hex digits per byte, so 0x0A becomes 0a and the
                    // result has 32 characters. Catalog MD5 values must therefore be lowercase to
                    // pass the case-sensitive Equals in GetImage.
                    sBuilder.Append(b.ToString("x2"));
                }
                return sBuilder.ToString();
            }
        }

        private void InitializeCacheFolder()
        {
            // Resetting both folders first means a disabled cache leaves them null, which GetImage
            // checks before touching the cache.
            _homeFolder = null;
            _cacheFolder = null;
            if (!useFileCache)
                return;

            var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _homeFolder = Path.Combine(appDataFolder, @"RetroCore");
            if (!Directory.Exists(_homeFolder))
                Directory.CreateDirectory(_homeFolder);

            _cacheFolder = Path.Combine(_homeFolder, @"Cache");
            if (!Directory.Exists(_cacheFolder))
                Directory.CreateDirectory(_cacheFolder);
        }

        public bool InitializeConfigFromJson(string json)
        {
            try
            {
                if (string.IsNullOrEmpty(json))
                {
                    Console.WriteLine("JSON string is empty or null.");
                    return false;
                }

                // On an exception the previous catalog is kept.
                _machineConfigRoot = JsonSerializer.Deserialize<MachineConfigRoot>(json);
                return true;
            }
            catch (JsonException ex)
            {
                Console.WriteLine($"Error deserializing JSON: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error initializing from JSON: {ex.Message}");
                return false;
            }
        }

        public bool InitializeMediaFromJson(string json)
        {
            try
            {
                if (string.IsNullOrEmpty(json))
                {
                    Console.WriteLine("Media JSON string is empty or null.");
                    return false;
                }

                // A literal null in the JSON stores null, and then MediaConfig and every media
                // lookup return null.
                _mediaConfigRoot = JsonSerializer.Deserialize<MediaConfig>(json);
                return true;
            }
            catch (JsonException ex)
            {
                Console.WriteLine($"Error deserializing Media JSON: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error initializing Media from JSON: {ex.Message}");
                return false;
            }
        }

        public MachineInfo? GetMachine(string id)
        {
            if (_machineConfigRoot == null)
                return null;

            // The first machine with an exactly equal ID wins, so later duplicates are never
            // reached.
            foreach (var mc in _machineConfigRoot.Machines)
                if (mc.ID == id)
                    return mc;

            return null;
        }

        public Disk? GetDisk(string id)
        {
            var mc = _mediaConfigRoot;
            if (mc == null) return null;
            // Case-sensitive first match. Returns null when the id is absent or no media catalog
            // is loaded.
            return mc.Disks.FirstOrDefault(d => d.ID == id);
        }

        public ROMFile? GetROM(string id)
        {
            var mc = _mediaConfigRoot;
            if (mc == null) return null;
            return mc.ROMs.FirstOrDefault(d => d.ID == id);
        }

        public ProgramFile? GetProgramFile(string id)
        {
            var mc = _mediaConfigRoot;
            if (mc == null) return null;
            return mc.Files.FirstOrDefault(f => f.ID == id);
        }

        public List<Disk>? ListDisksForFamily(string familyId)
        {
            var mc = _mediaConfigRoot;
            // Gives an empty list rather than null when no media catalog is loaded.
            return mc?.Disks
                       .Where(d => d.MachineFamily == familyId)
                       .ToList() ?? new List<Disk>();
        }
    }
}
