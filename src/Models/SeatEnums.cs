namespace eldaTor.Models
{
    // Shape of a seat in a classroom layout (LayoutEditorView, CellVm, SeatData), in the order the
    // editor's type button cycles through them.
    public enum SeatType { Single, Wide, Tall }

    // Zone of the room a seat stands in, as seen from the front (the teacher's board).
    public enum RelativePosition { Front, Middle, Back, Left, Right, FrontLeft, FrontRight, BackLeft, BackRight }
}
