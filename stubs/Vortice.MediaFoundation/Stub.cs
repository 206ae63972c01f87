namespace Vortice.MediaFoundation;
public static class MediaFactory { }
