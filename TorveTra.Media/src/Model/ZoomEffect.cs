using TorveTra.Resources;

namespace TorveTra.Model;

/// <summary>How the picture moves as it zooms: straight in, turning a little about the focus, or
/// tilting in depth.</summary>
public enum ZoomEffect
{
    Plain,
    Roll,
    Isometric,
}

/// <summary>What the zoom effects are called.</summary>
public static class ZoomEffects
{
    public static string Title(ZoomEffect effect) => effect switch
    {
        ZoomEffect.Roll => Strings.ZoomEffect_Roll,
        ZoomEffect.Isometric => Strings.ZoomEffect_Isometric,
        _ => Strings.ZoomEffect_Plain,
    };
}
