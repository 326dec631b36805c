// Stand-in for the ExtGrid control of the author's library Zalrator.ExtendedCSharpItems,
// which can't be had here. It holds only what MainForm.cs sets; the extra features that the
// designer switches off just keep their values.
using System.Windows.Forms;

namespace Zalrator.ExtendedCSharpItems.ExtGrid
{
    public class ExtGrid : DataGridView
    {
        public enum ExtGridEditMode
        {
            /// <summary>
            /// No cell is edited in the grid itself.
            /// </summary>
            xeNone
        }

        public enum ExtGridHideFocusMode
        {
            xhfIfNotSelected,
            xhfIfNotSelectable
        }

        private ExtGridEditMode editMode;

        public new ExtGridEditMode EditMode
        {
            get { return editMode; }
            set
            {
                editMode = value;
                base.EditMode = DataGridViewEditMode.EditProgrammatically;
                ReadOnly = true;
            }
        }

        public ExtGridHideFocusMode HideFocusMode { get; set; }
        public int AdjustGridWidthCorrection { get; set; }
        public bool AdjustGridWidthToColumns { get; set; }
        public bool AltResizableRowHeaders { get; set; }
        public Keys EditExternalKey { get; set; }
        public bool KeyColumnWidth { get; set; }
        public bool KeyLookup { get; set; }
        public bool RowHeadersWithoutIcon { get; set; }
    }
}
