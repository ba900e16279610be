/*
 * Stands in for the Windows fonts folder (C:\Windows\Fonts), where the design PDF's "Arial" comes from on
 * Windows. PDFsharp finds no fonts on Linux by itself, so this font resolver serves Debian's metric-compatible
 * Liberation Sans faces (package fonts-liberation) for every family the PDF asks for. It is compiled into the exe.
 */
using PdfSharp.Fonts;

namespace LedMatrixArtNetStudio.WinForms;

internal sealed class WindowsFontsFolder : IFontResolver
{
    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        => new("LiberationSans-" + (bold ? italic ? "BoldItalic" : "Bold" : italic ? "Italic" : "Regular"));

    public byte[] GetFont(string faceName) => File.ReadAllBytes($"/usr/share/fonts/truetype/liberation/{faceName}.ttf");
}
