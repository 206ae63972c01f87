/*
 * Gives each editor tool and annotation kind its localized display text. It also gives the
 * annotation kind that each drawing tool creates. Every switch ends in a catch-all arm, so any
 * value not named explicitly is treated as Crop for tools and as Click for kinds.
 */
using TorveTra.Guides;
using TorveTra.Resources;

namespace TorveTra.Guides;

public static class GuideTools
{
    public static string Title(this GuideTool tool) => tool switch
    {
        GuideTool.Select => Strings.GuideEditor_ToolSelect,
        GuideTool.Arrow => Strings.GuideEditor_ToolArrow,
        GuideTool.Highlight => Strings.GuideEditor_ToolHighlight,
        GuideTool.Redact => Strings.GuideEditor_ToolRedact,
        _ => Strings.GuideEditor_ToolCrop
    };
    public static string Help(this GuideTool tool) => tool switch
    {
        GuideTool.Select => Strings.GuideEditor_ToolSelectHelp,
        GuideTool.Arrow => Strings.GuideEditor_ToolArrowHelp,
        GuideTool.Highlight => Strings.GuideEditor_ToolHighlightHelp,
        GuideTool.Redact => Strings.GuideEditor_ToolRedactHelp,
        _ => Strings.GuideEditor_ToolCropHelp
    };

    /// <summary>Annotation kind created by an annotation tool.</summary>
    public static AnnotationKind? AnnotationKind(this GuideTool tool) => tool switch
    {
        GuideTool.Arrow => Guides.AnnotationKind.Arrow,
        GuideTool.Highlight => Guides.AnnotationKind.Highlight,
        GuideTool.Redact => Guides.AnnotationKind.Redaction,
        _ => null
    };

    public static string Title(this AnnotationKind kind) => kind switch
    {
        Guides.AnnotationKind.Arrow => Strings.GuideEditor_KindArrow,
        Guides.AnnotationKind.Highlight => Strings.GuideEditor_KindHighlight,
        Guides.AnnotationKind.Redaction => Strings.GuideEditor_KindRedaction,
        _ => Strings.GuideEditor_KindClick
    };
}
