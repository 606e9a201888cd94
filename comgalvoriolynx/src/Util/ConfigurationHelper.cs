using System.Configuration;

namespace Util.Configuration
{
	/// <summary>
	/// Reads the application's appSettings.
	/// </summary>
	public static class ConfigurationHelper
	{
		public const string APP_CONFIG_KEY_VERSION_FILE_EN_URI = "VersionFileEnUri";

		public const string APP_CONFIG_KEY_VERSION_FILE_CN_URI = "VersionFileCnUri";

		/// <returns> appSettings[key], or defaultValue when it is missing or empty. </returns>
		public static string GetAppSettingValue(string key, string defaultValue)
		{
			string value = ConfigurationManager.AppSettings[key];
			return string.IsNullOrEmpty(value) ? defaultValue : value;
		}
	}
}
