using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace NUtility.Controls
{
    /// <summary>
    /// A list of items drawn with the skin's item element, laid out inside the view element: one
    /// column, a grid of icons, or one row, by the view mode. The selected item is drawn
    /// selected while the list has focus.
    /// </summary>
    public class UiList : UiControl
    {
        public class ListObject
        {
            public Hashtable properties = new Hashtable();

            public object this[string key]
            {
                get { return properties[key]; }
                set { properties[key] = value; }
            }
        }

        public class ListItem : ListObject
        {
        }

        public class ListContainer : ListObject
        {
        }

        public interface IUiListCallback
        {
            void ActivateItem(ListObject selectedObject);
            void SelectedItem(ListObject selectedObject);
            void ExitLeft();
            void ExitRight();
            void ExitUp();
            void ExitDown();
        }

        public enum ViewMode
        {
            LIST,
            Details,
            detail = Details,
            ListView,
            Menu,
            SmallIcons,
            Icons,
            Icon = Icons,
            LargeIcons,
            HighTrailer,
            View,
            HorizontalView
        }

        private IUiListCallback callback;
        private string viewElement;
        private string itemElement;
        private Hashtable args;
        private ViewMode viewMode;
        private List<ListObject> listObjects = new List<ListObject>();
        private int selectionIndex;
        private int visibleIndex;
        private bool selected;
        private int alpha = 255;

        /// <summary>
        /// With no view element the items start at the item element's place and run down the
        /// screen.
        /// </summary>
        public UiList(IUiListCallback callback, string viewElement, string itemElement, Hashtable args, SkinHelper skinHelper, ViewMode viewMode)
        {
            this.callback = callback;
            this.viewElement = viewElement;
            this.itemElement = itemElement;
            // Null args become an empty table because Render copies them for every item.
            this.args = args ?? new Hashtable();
            this.skinHelper = skinHelper;
            this.viewMode = viewMode;
        }

        public bool Selected
        {
            get { return selected; }
            set { selected = value; dirty = true; }
        }

        /// <summary>
        /// Opacity 0..255.
        /// </summary>
        public int Alpha
        {
            get { return alpha; }
            set { alpha = value; dirty = true; }
        }

        public ViewMode GetViewMode()
        {
            return viewMode;
        }

        public void SetViewMode(ViewMode viewMode)
        {
            this.viewMode = viewMode;
            // The column count may change with the mode, so scrolling restarts at the top and then
            // follows the selection.
            visibleIndex = 0;
            EnsureVisible();
            dirty = true;
        }

        public List<ListObject> GetListObjects()
        {
            return listObjects;
        }

        /// <summary>
        /// Shows the objects with the one at defaultPosition selected, and tells the callback.
        /// </summary>
        public void SetListObjects(List<ListObject> listObjects, int defaultPosition)
        {
            this.listObjects = listObjects;
            visibleIndex = 0;
            // Set to -1 so SetSelectionIndex never returns early and the callback hears of the new
            // selection whenever the list is not empty.
            selectionIndex = -1;
            SetSelectionIndex(defaultPosition);
            dirty = true;
        }

        /// <summary>
        /// Null when the list is empty.
        /// </summary>
        public ListObject GetSelectedObject()
        {
            return selectionIndex >= 0 && selectionIndex < listObjects.Count ? listObjects[selectionIndex] : null;
        }

        public int GetSelectionIndex()
        {
            return selectionIndex;
        }

        /// <summary>
        /// Selects the item, kept within the list, scrolls it into view and tells the callback.
        /// </summary>
        public void SetSelectionIndex(int index)
        {
            // On an empty list Min gives -1 and Max lifts it to 0, so selectionIndex becomes 0
            // with no item there; GetSelectedObject still gives null and no callback is made.
            index = Math.Max(0, Math.Min(index, listObjects.Count - 1));
            if (index == selectionIndex)
                return;
            selectionIndex = index;
            EnsureVisible();
            dirty = true;
            if (listObjects.Count > 0)
                callback.SelectedItem(listObjects[selectionIndex]);
        }

        /// <summary>
        /// The index of the first item shown.
        /// </summary>
        public int GetVisibleIndex()
        {
            return visibleIndex;
        }

        public void SetVisibleIndex(int index)
        {
            // Kept to an existing item (0 when empty); the selection does not move with it.
            visibleIndex = Math.Max(0, Math.Min(index, Math.Max(0, listObjects.Count - 1)));
            dirty = true;
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            int columns, rows;
            GetLayout(out columns, out rows);
            int count = listObjects.Count;
            bool vertical = columns == 1;
            bool horizontal = rows == 1 && !vertical;
            // Place in the grid row, e.g. 3 columns and index 7 give column 1.
            int column = selectionIndex % columns;
            switch (e.KeyCode)
            {
                case Keys.Return:
                    // Return on an empty list is left unhandled.
                    if (count == 0)
                        return false;
                    callback.ActivateItem(listObjects[selectionIndex]);
                    return true;
                case Keys.Up:
                    // A one-row strip, or the top row of a grid, hands Up to the callback.
                    if (horizontal || selectionIndex - columns < 0)
                        callback.ExitUp();
                    else
                        SetSelectionIndex(selectionIndex - columns);
                    return true;
                case Keys.Down:
                    // Only the last row exits down, even when it is partly filled: with 3 columns
                    // and 8 items, Down from index 5 asks for 8, which SetSelectionIndex clamps to
                    // 7.
                    if (horizontal || selectionIndex / columns == (count - 1) / columns)
                        callback.ExitDown();
                    else
                        SetSelectionIndex(selectionIndex + columns);
                    return true;
                case Keys.Left:
                    if (vertical || column == 0)
                        callback.ExitLeft();
                    else
                        SetSelectionIndex(selectionIndex - 1);
                    return true;
                case Keys.Right:
                    // The last item also exits right, as a partly filled last row has nothing
                    // after it.
                    if (vertical || column == columns - 1 || selectionIndex == count - 1)
                        callback.ExitRight();
                    else
                        SetSelectionIndex(selectionIndex + 1);
                    return true;
                case Keys.PageUp:
                    // Page keys move one screenful (columns times rows) and stop at either end;
                    // they never exit the list.
                    SetSelectionIndex(selectionIndex - columns * rows);
                    return true;
                case Keys.PageDown:
                    SetSelectionIndex(selectionIndex + columns * rows);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A click selects the item under it; a click on the selected item activates it.
        /// </summary>
        public override bool OnClick(PointF location)
        {
            int index = GetIndexAt(location);
            if (index < 0)
                return false;
            if (index == selectionIndex)
                callback.ActivateItem(listObjects[index]);
            else
                SetSelectionIndex(index);
            return true;
        }

        public override bool OnDblClick(PointF location)
        {
            int index = GetIndexAt(location);
            if (index < 0)
                return false;
            SetSelectionIndex(index);
            callback.ActivateItem(listObjects[index]);
            return true;
        }

        protected override List<UiElement> Render()
        {
            List<UiElement> elements = new List<UiElement>();
            // Stops at the first item past one screenful, where GetItemRect turns empty.
            for (int i = visibleIndex; i < listObjects.Count && GetItemRect(i) != RectangleF.Empty; i++)
            {
                // Each item gets a copy of the list's args, with its own properties taking
                // precedence on the same key.
                Hashtable itemArgs = new Hashtable(args);
                foreach (DictionaryEntry entry in listObjects[i].properties)
                    itemArgs[entry.Key] = entry.Value;
                UiElement element = new UiElement(itemElement + ":" + i, GetItemRect(i), skinHelper.RenderElement(itemElement, itemArgs, selected && i == selectionIndex));
                element.alpha = alpha;
                elements.Add(element);
            }
            return elements;
        }

        private void GetLayout(out int columns, out int rows)
        {
            RectangleF view = GetViewRect();
            RectangleF item = skinHelper.GetRelativeElementRectangle(itemElement);
            columns = 1;
            rows = 1;
            // An item element with no size would divide by zero; the layout then stays at one
            // column and one row.
            if (item.Width <= 0 || item.Height <= 0)
                return;
            // Icon modes lay out a grid, View modes a single row, and every other mode a single
            // column.
            bool grid = viewMode == ViewMode.SmallIcons || viewMode == ViewMode.Icons || viewMode == ViewMode.LargeIcons || viewMode == ViewMode.HighTrailer;
            bool row = viewMode == ViewMode.View || viewMode == ViewMode.HorizontalView;
            if (grid || row)
                columns = Math.Max(1, (int)(view.Width / item.Width + 0.001));
            if (!row)
                rows = Math.Max(1, (int)(view.Height / item.Height + 0.001));
        }

        private RectangleF GetViewRect()
        {
            RectangleF view = viewElement == null ? RectangleF.Empty : skinHelper.GetRelativeElementRectangle(viewElement);
            if (view == RectangleF.Empty)
            {
                RectangleF item = skinHelper.GetRelativeElementRectangle(itemElement);
                // Without a view element the view uses the item's x and width and runs from its
                // top to the bottom of the 100-unit screen, e.g. an item at Y 30 gives a view 70
                // high.
                view = new RectangleF(item.X, item.Y, item.Width, 100 - item.Y);
            }
            return view;
        }

        /// <summary>
        /// Where the item is drawn; empty when it is not in view.
        /// </summary>
        private RectangleF GetItemRect(int index)
        {
            int columns, rows;
            GetLayout(out columns, out rows);
            int position = index - visibleIndex;
            // Positions before visibleIndex or past one screenful are out of view.
            if (position < 0 || position >= columns * rows)
                return RectangleF.Empty;
            RectangleF view = GetViewRect();
            RectangleF item = skinHelper.GetRelativeElementRectangle(itemElement);
            // Items fill rows left to right: with 3 columns, position 4 is column 1 of row 1.
            return new RectangleF(view.X + position % columns * item.Width, view.Y + position / columns * item.Height, item.Width, item.Height);
        }

        private int GetIndexAt(PointF location)
        {
            for (int i = visibleIndex; i < listObjects.Count && GetItemRect(i) != RectangleF.Empty; i++)
            {
                if (GetItemRect(i).Contains(location))
                    return i;
            }
            return -1;
        }

        private void EnsureVisible()
        {
            int columns, rows;
            GetLayout(out columns, out rows);
            // Scrolling up starts the view at the selected row; scrolling down makes it the last
            // row shown, e.g. with 3 columns, 2 rows and selection 10 (row 3), visibleIndex
            // becomes (3 - 2 + 1) * 3 = 6, showing 6 to 11.
            if (selectionIndex < visibleIndex)
                visibleIndex = selectionIndex - selectionIndex % columns;
            else if (selectionIndex >= visibleIndex + columns * rows)
                visibleIndex = (selectionIndex / columns - rows + 1) * columns;
            // A selection of -1 can give a negative start, so it is held at 0.
            visibleIndex = Math.Max(0, visibleIndex);
        }
    }
}
