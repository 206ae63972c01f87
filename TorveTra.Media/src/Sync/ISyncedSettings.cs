using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorveTra.Sync;

/// <summary>
/// The settings that travel: written out as keys and values, and read back in when another
/// computer changed them. Shared keys hold for every computer; System keys only for computers on
/// the same operating system.
/// </summary>
public interface ISyncedSettings
{
    (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> System) Export();

    void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system);
}
