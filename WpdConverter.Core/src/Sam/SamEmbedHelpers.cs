namespace WpdConverter.Core.Conversion.Sam;

internal static class SamEmbedHelpers
{
    /// <summary>
    /// Gives the picture frames the embedded pictures in turn. The <c>[drw]</c> sections name no
    /// object, so their order is the only link to the tail.
    /// </summary>
    public static void BindDrawingPlaceholders(SamDocument document)
    {
        foreach (var (frame, picture) in document.DrawingFrames.Zip(document.EmbeddedObjects.Where(o => o.IsPicture)))
        {
            frame.Image = picture;
        }
    }
}
