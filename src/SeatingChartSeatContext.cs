/*
 * Holds the seating chart and seat index currently being worked on. The index starts at -1 until
 * it is set.
 */
using eldaTor.Models;

public static class SeatingChartSeatContext
{
    public static CreatedSeatingChart? CurrentChart { get; set; }
    public static int SeatIndex { get; set; } = -1;
}
