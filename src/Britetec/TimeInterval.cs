/*
 * Provides a value type for a half-open time range [begin, end), along with constructors and
 * arithmetic. Intervals can be built from two ends, from a start and a length, or from a centre
 * and a length. They can be shifted, grown, intersected and tested. Contains excludes the end, and
 * ToString shows this as "[a, b[".
 */
using System;

namespace Britetec {
	public struct TimeInterval {
		public DateTime begin, end;
		public override string ToString() {
			return "[" + begin.ToString() + ", " + end.ToString() + "[";
		}
		public TimeInterval(DateTime b, DateTime e) {
			begin = b;
			end = e;
		}
		public TimeInterval(DateTime b, TimeSpan length) {
			begin = b;
			end = b + length;
		}
		public static TimeInterval FromCenterLength(DateTime center, TimeSpan length) {
			// Halving uses integer ticks, so an odd length loses one tick. Example: 3 ticks halve
			// to 1, giving an interval of 2 ticks.
			TimeSpan half = TimeSpan.FromTicks(length.Ticks/2);
			return new TimeInterval(center - half, center + half);
		}
		public TimeSpan Length {
			get {
				return end - begin;
			}
		}
		public bool Contains(DateTime t) {
			return begin <= t && t < end;
		}
		public DateTime Center {
			get {
				return begin + TimeSpan.FromTicks(Length.Ticks/2);
			}
		}
		public TimeInterval Grow(TimeSpan t) {
			return new TimeInterval(begin - t, end + t);
		}
		public TimeInterval Grow(double fraction) {
			// Example: 0.5 on a 10-hour interval adds 5 hours on each side, for 20 hours in all.
			return Grow(TimeSpan.FromSeconds(Length.TotalSeconds * fraction));
		}
		public bool Intersects(TimeInterval t) {
			// The intervals overlap exactly when one's begin lies inside the other's half-open
			// range.
			return Contains(t.begin) || t.Contains(begin);
		}
		public TimeInterval Add(TimeSpan t) {
			return new TimeInterval(begin + t, end + t);
		}
		public TimeInterval And(TimeInterval c) {
			TimeInterval i;
			// Takes the later begin and the earlier end. For disjoint inputs, the end is raised to
			// the begin. Example: [1,5) and [7,9) become the empty [7,7).
			i.begin = begin < c.begin ? c.begin : begin;
			i.end = end < c.end ? end : c.end;
			i.end = i.begin < i.end ? i.end : i.begin;
			return i;
		}
		public bool Includes(TimeInterval time) {
			return begin <= time.begin && time.end <= end;
		}
		public static TimeInterval LastDays(int n) {
			// Covers n days ending at the next midnight. Example: n=1 gives [today, today+1 day).
			// Both ends are local midnight converted to UTC.
			DateTime today = DateTime.Today.ToUniversalTime();
			return new TimeInterval(today - new TimeSpan(n - 1, 0, 0,0,0),
				today + new TimeSpan(1, 0, 0, 0, 0));
		}	
	}
}
