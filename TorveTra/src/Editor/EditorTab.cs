namespace TorveTra.Editor;

/// <summary>Which tab is showing.</summary>
public enum EditorTab { Video, Guide }
