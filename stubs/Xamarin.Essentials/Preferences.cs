// Stand-in for Xamarin.Essentials.Preferences: the values are kept in preferences.json in the
// working directory, so a later start of the program reads what an earlier one saved.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Xamarin.Essentials
{
	public static class Preferences
	{
		private const string FileName = "preferences.json";

		public static bool Get(string key, bool defaultValue) =>
			Load().TryGetValue(key, out var value) ? value.GetBoolean() : defaultValue;

		public static long Get(string key, long defaultValue) =>
			Load().TryGetValue(key, out var value) ? value.GetInt64() : defaultValue;

		public static string Get(string key, string defaultValue) =>
			Load().TryGetValue(key, out var value) ? value.GetString() : defaultValue;

		public static void Set(string key, bool value) => Save(key, value);

		public static void Set(string key, long value) => Save(key, value);

		/// <summary>
		/// Here a null string is stored as JSON null and read back as null; Xamarin.Essentials
		/// removes the key instead.
		/// </summary>
		public static void Set(string key, string value) => Save(key, value);

		private static Dictionary<string, JsonElement> Load() =>
			File.Exists(FileName)
				? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FileName))
				: new Dictionary<string, JsonElement>();

		private static void Save<T>(string key, T value)
		{
			var values = Load();
			values[key] = JsonSerializer.SerializeToElement(value);
			File.WriteAllText(FileName, JsonSerializer.Serialize(values));
		}
	}
}
