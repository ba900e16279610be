/*
 * A panel that stacks fill-docked pages and shows one at a time, exposing TabControl-style
 * members. The page collection keeps the panel's Controls in step with its items and selects the
 * first page added. Switching shows and activates the new page before hiding the old one, then
 * raises SelectedIndexChanged.
 */
using System.Collections.ObjectModel;

namespace LedMatrixArtNetStudio.WinForms;

public sealed class NavigationPage : Panel
{
    public NavigationPage(string title)
    {
        Text = title;
        Dock = DockStyle.Fill;
        DoubleBuffered = true;
    }
    public event EventHandler? Activated;
    internal void ActivatePage() => Activated?.Invoke(this, EventArgs.Empty);
}

public sealed class NavigationPages : Panel
{
    private NavigationPage? selected;
    public NavigationPages()
    {
        Dock = DockStyle.Fill;
        DoubleBuffered = true;
        TabPages = new PageCollection(this);
    }
    public PageCollection TabPages { get; }
    public int TabCount => TabPages.Count;
    public event EventHandler? SelectedIndexChanged;
    public int SelectedIndex
    {
        get => selected is null ? -1 : TabPages.IndexOf(selected);
        // An out-of-range index clears the selection rather than throwing.
        set => SelectedTab = value >= 0 && value < TabPages.Count ? TabPages[value] : null;
    }
    public NavigationPage? SelectedTab
    {
        get => selected;
        set
        {
            if (ReferenceEquals(selected, value)) return;
            // Only pages already in TabPages can be selected; InsertItem calls the base first, so
            // a page being added passes this check.
            if (value is not null && !TabPages.Contains(value))
                throw new ArgumentException("A nézet nem ehhez az ablakhoz tartozik.");
            using var _ = new RedrawScope(this);
            var previous = selected;
            selected = value;
            if (value is not null)
            {
                value.Visible = true;
                value.BringToFront();
                value.ActivatePage();
            }
            if (previous is not null) previous.Visible = false;
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public void Navigate(NavigationPage page) => SelectedTab = page;

    public sealed class PageCollection(NavigationPages owner) : Collection<NavigationPage>
    {
        protected override void InsertItem(int index, NavigationPage item)
        {
            base.InsertItem(index, item);
            item.Visible = false;
            owner.Controls.Add(item);
            if (owner.selected is null) owner.SelectedTab = item;
        }
        protected override void RemoveItem(int index)
        {
            var item = this[index];
            // Removing the selected page leaves nothing selected; no other page is picked.
            if (ReferenceEquals(owner.selected, item)) owner.SelectedTab = null;
            owner.Controls.Remove(item);
            base.RemoveItem(index);
        }
        /// <summary>
        /// Removes pages one at a time from the end, so each one passes through RemoveItem and
        /// leaves the panel's Controls and selection consistent.
        /// </summary>
        protected override void ClearItems()
        {
            while (Count > 0) RemoveAt(Count - 1);
        }
    }
}
