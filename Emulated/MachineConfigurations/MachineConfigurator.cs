/*
 * Holds one lazily created ConfigManager for the whole process and exposes it statically. The
 * manager is built and initialized on the first read of instance, using the cache setting in force
 * at that moment. Until then the JSON helpers do nothing and MachineFamily returns null.
 */
namespace Emulated.MachineConfigurations
{
    static public class MachineConfigurator
    {
        static bool _useFileCache = true;
        static ConfigManager? _instance;
        static bool _initSuccessful = false;

        /// <summary>
        /// This only takes effect if it is called before instance is first read; an existing
        /// manager keeps its setting.
        /// </summary>
        static public void DisableFileCache()
        {
            _useFileCache = false;
        }

        static public ConfigManager? instance { get { return ReturnInstance(); } }

        /// <summary>
        /// Returns without parsing when no manager exists yet, so read instance first.
        /// </summary>
        static public void InitializeManagerFromJson(string json)
        {
            var manager = _instance;
            if (manager == null)
                return;
            manager.InitializeConfigFromJson(json);
        }

        static public void InitializeMediaFromJson(string json)
        {
            var manager = _instance;
            if (manager == null)
                return;
            manager.InitializeMediaFromJson(json);
        }


        static public string? MachineFamily { get { return ReturnFamiliy(); } }

        static private string? ReturnFamiliy()
        {
            var manager = _instance;
            if (manager == null)
                return null;

            return manager._machineFamily;
        }

        static private ConfigManager? ReturnInstance()
        {
            var manager = _instance;
            if (manager == null)
            {
                manager = new ConfigManager();
                // The result of InitializeManager is ignored, so the manager is stored even when
                // no catalog file was loaded.
                manager.InitializeManager(_useFileCache);

                _instance = manager;
            }
            return manager;
        }
    }
}
