using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace NUtility.Controls
{
    /// <summary>
    /// Buttons one below the other, the first where the normal element is; the selected one is
    /// drawn with the selected element while the list has focus. "@name" holds the button's
    /// translated name.
    /// </summary>
    public class UiButtonList : UiControl
    {
        public interface IUiButtonListCallback
        {
            void HandleButtonCommand(string buttonName);
        }

        private string normalElement;
        private string selectedElement;
        private List<string> buttons;
        private IUiButtonListCallback callback;
        private bool horizontal;
        private int selectedIndex;
        private bool selected;

        public UiButtonList(string normalElement, string selectedElement, List<string> buttons, SkinHelper skinHelper, IUiButtonListCallback callback)
            : this(normalElement, selectedElement, buttons, skinHelper, callback, false)
        {
        }

        protected UiButtonList(string normalElement, string selectedElement, List<string> buttons, SkinHelper skinHelper, IUiButtonListCallback callback, bool horizontal)
        {
            this.normalElement = normalElement;
            this.selectedElement = selectedElement;
            // The list is kept by reference, and GetButtonNames hands back that same list.
            this.buttons = buttons;
            this.skinHelper = skinHelper;
            this.callback = callback;
            this.horizontal = horizontal;
        }

        public bool Selected
        {
            get { return selected; }
            // Changing focus changes how the selected button is drawn, so it needs a redraw.
            set { selected = value; dirty = true; }
        }

        public List<string> GetButtonNames()
        {
            return buttons;
        }

        public int GetSelectedButtonIndex()
        {
            return selectedIndex;
        }

        /// <summary>
        /// Up and Down (Left and Right in a row) move between the buttons, Return presses one;
        /// a move past either end is not handled.
        /// </summary>
        public override bool OnKeyDown(KeyEventArgs e)
        {
            // Return presses the button whether or not the list has focus. With no buttons it is
            // not handled.
            if (e.KeyCode == Keys.Return && buttons.Count > 0)
            {
                ButtonCommand(buttons[selectedIndex]);
                return true;
            }
            // -1 for Up (Left in a row), +1 for Down (Right), 0 for any other key.
            int move = e.KeyCode == (horizontal ? Keys.Left : Keys.Up) ? -1 : e.KeyCode == (horizontal ? Keys.Right : Keys.Down) ? 1 : 0;
            // No wrapping: with 3 buttons at index 2, Down gives 3 >= 3 and returns false, so the
            // parent can move focus.
            if (move == 0 || selectedIndex + move < 0 || selectedIndex + move >= buttons.Count)
                return false;
            selectedIndex += move;
            dirty = true;
            return true;
        }

        public override bool OnClick(PointF location)
        {
            // A click both selects and presses. The first rectangle containing the point wins.
            for (int i = 0; i < buttons.Count; i++)
            {
                if (GetButtonRect(i).Contains(location))
                {
                    selectedIndex = i;
                    dirty = true;
                    ButtonCommand(buttons[i]);
                    return true;
                }
            }
            return false;
        }

        protected virtual void ButtonCommand(string buttonName)
        {
            callback.HandleButtonCommand(buttonName);
        }

        protected override List<UiElement> Render()
        {
            List<UiElement> elements = new List<UiElement>();
            for (int i = 0; i < buttons.Count; i++)
            {
                // The selected button only looks selected while the list has focus.
                bool isSelected = selected && i == selectedIndex;
                Hashtable args = new Hashtable();
                args["@name"] = skinHelper.GetTranslation(buttons[i]);
                // The key joins the element and the button name, so two buttons with the same name
                // share a key.
                elements.Add(new UiElement(normalElement + ":" + buttons[i], GetButtonRect(i), skinHelper.RenderElement(isSelected ? selectedElement : normalElement, args, isSelected)));
            }
            return elements;
        }

        private RectangleF GetButtonRect(int index)
        {
            // Buttons sit edge to edge with no gap. With Y 100 and Height 40, index 2 starts at Y
            // 180.
            RectangleF rect = skinHelper.GetRelativeElementRectangle(normalElement);
            if (horizontal)
                rect.X += index * rect.Width;
            else
                rect.Y += index * rect.Height;
            return rect;
        }
    }
}
