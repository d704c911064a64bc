namespace eldaTor.Models
{
    // Shape of a seat in a classroom layout (LayoutEditorView, CellVm, SeatData).
    public enum SeatType { Single, Tall, Wide }

    // Zone of the room a seat stands in, as seen from the front (the teacher's board).
    public enum RelativePosition { Front, Middle, Back, Left, Right, FrontLeft, FrontRight, BackLeft, BackRight }
}
