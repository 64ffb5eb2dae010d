/*
 * Holds one pixel's integer coordinates and its red, green and blue bytes.
 */
using System.Drawing.Drawing2D;
namespace dravofen;

public struct TemplatePixel
{
    public int X, Y;
    public byte R, G, B;
}
