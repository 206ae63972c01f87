using System.Text.Json;
using TorveTra.Guides;

namespace TorveTra.Model;

public static partial class ProjectJson
{
    /// <summary>A guide step as text, which is equal for equal steps.</summary>
    public static string Write(GuideStep step) => JsonSerializer.Serialize(step, s_options);
}
