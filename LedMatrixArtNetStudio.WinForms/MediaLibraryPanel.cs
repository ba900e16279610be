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

    /// Mono's layout hides the scroll bars and drops the position until a later pass shows them
    /// again; the extra passes bring them back at once and put the view back where it was.
    protected override void OnLayout(LayoutEventArgs e)
    {
        var keep = AutoScrollPosition;
        base.OnLayout(e);
        for (int i = 0; i < 3 && keep != AutoScrollPosition; i++) { base.OnLayout(e); AutoScrollPosition = new Point(-keep.X, -keep.Y); }
    }
}
