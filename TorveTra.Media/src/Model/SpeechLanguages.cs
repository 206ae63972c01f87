using System.Globalization;

namespace TorveTra.Model;

/// <summary>The languages the speech recognizer can listen for, by their whisper.cpp codes.</summary>
public static class SpeechLanguages
{
    public static IReadOnlyList<string> All { get; } = ("en zh de es ru ko fr ja pt tr pl ca nl ar sv it id hi fi vi he uk el ms cs ro da hu ta no th ur hr bg lt la mi ml cy sk te fa lv bn sr az sl kn et mk br eu is hy ne mn bs kk sq sw gl mr pa si km sn yo so af oc ka be tg sd gu am yi lo uz fo ht ps tk nn mt sa lb my bo tl mg as tt haw ln ha ba jw su")
        .Split(' ');

    /// <summary>The code of the language a tag names ("en-US" and "EN" give "en"), or null where
    /// the recognizer does not know it.</summary>
    public static string? Match(string tag)
    {
        var language = tag.Split('-', '_')[0];
        return All.FirstOrDefault(code => code.Equals(language, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The language's name in the app's language, or its code where this computer has no name for it.</summary>
    public static string Name(string code)
    {
        try
        {
            return CultureInfo.GetCultureInfo(code).DisplayName;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }
}
