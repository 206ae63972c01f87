namespace TorveTra.Model;

/// <summary>Which end of the video a title card stands at.</summary>
public enum CardRole
{
    Introduction,
    Outro,
}
