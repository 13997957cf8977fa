/*
 * Holds the plugin's identifier, name and version as constants; SkinRegistry passes the identifier
 * when it registers each skin with the game.
 */
namespace MikuGlider;

public static class MyPluginInfo {
	public const string PLUGIN_GUID = "horse.mycopunk.mikuglider";
	public const string PLUGIN_NAME = "Miku Glider";
	public const string PLUGIN_VERSION = "0.12.66";
}
