using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using LedMatrixArtNetStudio.Core;

namespace LedMatrixArtNetStudio.WinForms;

/// <summary>A FlowLayoutPanel that keeps its scroll position when a child
/// disposes/re-creates and takes focus (its own Enter/Leave bring-into-view would
/// jump the view to that item). Wheel/scroll-bar/Page-keys all still scroll.</summary>
public sealed class MediaLibraryPanel : FlowLayoutPanel
{
    /// Suppress auto-scroll-to-focused-child: returning the current display origin makes
    /// FlowLayoutPanel/ScrollableControl leave the view exactly where it is. Wheel,
    /// scroll bar, Page Up/Down and our own code all still scroll normally.
    protected override Point ScrollToControl(Control? activeControl) => DisplayRectangle.Location;
}
