/*
 * Identifies one seat panel by host, serial and seat number; equality and hash code use the seat
 * number alone, so descriptors for different hosts with the same seat compare equal.
 */
namespace Olfactometer
{
    using System.Net;

    public class SeatDescriptor
    {
        public string Serial { get; set; }

        public IPAddress Host { get; set; }

        public int Seat { get; set; }

        public override string ToString()
        {
            return $"{Host} ({Seat}, {Serial})";
        }

        public override bool Equals(object obj)
        {
            SeatDescriptor other = obj as SeatDescriptor;
            return other != null && other.Seat == this.Seat;
        }

        public override int GetHashCode()
        {
            return Seat;
        }
    }
}
