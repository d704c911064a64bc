/*
 * Stored form of a layout seat, written in layout files and copied field by field to and from
 * Seat.
 */
namespace eldaTor.Models
{
	public class SeatData
	{
		public int Id { get; set; }
		public double X { get; set; }
		public double Y { get; set; }
		public SeatType Type { get; set; }
		public double X2 { get; set; }
		public double Y2 { get; set; }
		public RelativePosition RelativePosition { get; set; }
	}
}
