/*
 * Declares two enums: render purpose (preview or export) and TextKinetic's four values.
 */
namespace TorveTra.Media.Rendering;

public enum RenderPurpose { Preview, Export }
public enum TextKinetic { Words, Panel, Underline, Marker }
