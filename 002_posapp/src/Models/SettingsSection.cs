/*
 * Base of every settings section. JSON members this version does not know are kept in
 * ExtensionData when a row is read, and CarryUnknown copies them from the stored row onto the
 * settings about to be written, so saving from an older version keeps what a newer one wrote.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace pos_app.Models
{
    public abstract class SettingsSection
    {
        /// <summary>JSON members with no property in this version, kept as read.</summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }

        /// <summary>
        /// Copies the unknown members of stored (and of each of its sections) onto target and the
        /// matching sections of target. A member target already holds keeps target's value.
        /// </summary>
        public static void CarryUnknown(SettingsSection stored, SettingsSection target)
        {
            if (stored == null || target == null) return;
            if (stored.ExtensionData is { Count: > 0 })
            {
                target.ExtensionData ??= new Dictionary<string, JsonElement>();
                foreach (var kv in stored.ExtensionData)
                    target.ExtensionData.TryAdd(kv.Key, kv.Value);
            }

            foreach (var prop in target.GetType().GetProperties())
            {
                if (!typeof(SettingsSection).IsAssignableFrom(prop.PropertyType)
                    || prop.GetIndexParameters().Length > 0 || !prop.CanRead
                    || !prop.DeclaringType!.IsInstanceOfType(stored))
                    continue;
                if (prop.GetValue(stored) is SettingsSection s && prop.GetValue(target) is SettingsSection t)
                    CarryUnknown(s, t);
            }
        }
    }
}
