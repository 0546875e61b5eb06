// Stand-in for System.Drawing.Image (System.Drawing.Common does not run on Linux): an image file's
// bytes and its size in pixels, which Spire.Doc's Paragraph.AppendPicture embeds.
namespace System.Drawing;

public class Image : IDisposable
{
    internal byte[] Bytes { get; private init; }
    public int Width { get; private init; }
    public int Height { get; private init; }

    public static Image FromFile(string filename)
    {
        var bytes = File.ReadAllBytes(filename);
        var info = SixLabors.ImageSharp.Image.Identify(bytes)
            ?? throw new OutOfMemoryException("The file does not have a valid image format.");
        return new Image { Bytes = bytes, Width = info.Width, Height = info.Height };
    }

    public void Dispose()
    {
    }
}
