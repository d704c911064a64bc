/*
 * Holds one grid cell's fixed id and position plus its editable seat flag and seat type, raising
 * PropertyChanged only when either actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using eldaTor.Models;

namespace eldaTor;

public class CellVm : INotifyPropertyChanged
{
    private bool _hasSeat;
    private SeatType _seatType;

    public int Id { get; }
    public int Row { get; }
    public int Col { get; }

    public bool HasSeat
    {
        get => _hasSeat;
        set => RaiseAndSet(ref _hasSeat, value);
    }

    public SeatType SeatType
    {
        get => _seatType;
        set => RaiseAndSet(ref _seatType, value);
    }

    public CellVm(int id, int row, int col)
    {
        Id = id;
        Row = row;
        Col = col;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Because of object.Equals, assigning an unchanged value raises nothing. CallerMemberName
    /// fills name with the calling property, such as HasSeat.
    /// </summary>
    private void RaiseAndSet<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (!object.Equals(field, value))
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
