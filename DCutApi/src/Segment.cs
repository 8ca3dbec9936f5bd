/*
 * A time span with float start and end. The two-argument constructor rejects a start at or after
 * the end, but the setters accept any value, so start 10 and end 4 give a Duration of -6.
 */
using System;

namespace DCut.Api
{
	[Serializable]
	public class Segment
	{
		private float startTime;
		private float endTime;

		public Segment()
		{
			StartTime = 0;
			EndTime = 0;
		}

		public Segment(float startTime, float endTime)
		{
			// Equal times also throw, so (5, 5) is rejected.
			if (startTime >= endTime)
				throw new ArgumentOutOfRangeException("endTime", endTime, String.Format("Segment start time ({0}) can not be greater than end time ({1})", startTime, endTime));

			StartTime = startTime;
			EndTime= endTime;
		}

		public float StartTime
		{
			get
			{
				return this.startTime;
			}
			set
			{
				this.startTime = value;
			}
		}

		public float EndTime
		{
			get
			{
				return this.endTime;
			}
			set
			{
				this.endTime = value;
			}
		}

		public float Duration
		{
			get
			{
				return this.EndTime - this.StartTime;
			}
		}
	}
}
