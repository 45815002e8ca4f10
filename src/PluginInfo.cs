/*
 * Plugin identity constants; the version is sent in the validation form.
 */
namespace IceCube
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "IceCube";
        public const string PLUGIN_NAME = "IceCube";
        public const string PLUGIN_VERSION = "0.8.6";
    }
}
