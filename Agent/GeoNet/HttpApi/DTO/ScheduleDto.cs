/*
 * Carries a download or export schedule between the API and the Schedule model. ToSchedule copies
 * the editable fields, then UpdateSchedulingTimes fills BaseTime and LastCompletionTime. Both come
 * from the previous schedule; for an interval schedule with at least one scheduled time, BaseTime
 * is instead recomputed from the first entry.
 */
using System;
using System.Collections.Generic;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.General;

namespace Agent.GeoNet.HttpApi.DTO
{
	public class ScheduleDto
	{
		public ScheduleType ScheduleType { get; set; }
		public List<string> ScheduledTimes { get; set; }
		public Frequency? Frequency { get; set; }
		public uint? Interval { get; set; }
		public bool ScheduleEnabled { get; set; }
		public DateTime LastCompletionTime { get; set; }

		/// <summary>
		/// Defaults to a disabled interval schedule of 24 * 60 = 1440 minutes with no scheduled
		/// times.
		/// </summary>
		public ScheduleDto()
		{
			ScheduleType = ScheduleType.Interval;
			ScheduledTimes = new List<string>();
			Frequency = Agent.Core.SensorNetworks.Frequency.Minutes;
			Interval = 24 * 60;
			ScheduleEnabled = false;
			LastCompletionTime = DateTime.MinValue;
		}
		/// <summary>
		/// Null fields on the model fall back to Interval and Minutes. A null Interval becomes 10,
		/// not the 1440 that the parameterless constructor uses.
		/// </summary>
		public ScheduleDto(Schedule schedule) 
		{
			ScheduleType = schedule.ScheduleType ?? Agent.Core.SensorNetworks.ScheduleType.Interval;
			Interval = schedule.Interval ?? 10;
			Frequency = schedule.Frequency ?? Agent.Core.SensorNetworks.Frequency.Minutes;
			ScheduledTimes = schedule.ScheduledTimes;
			ScheduleEnabled = schedule.ScheduleEnabled;
			LastCompletionTime = schedule.LastCompletionTime;
		}

		public Schedule ToSchedule(Schedule previousSchedule)
		{
			// The DTO's LastCompletionTime is not copied; the new schedule gets it only from
			// previousSchedule.
			var schedule = new Schedule
			{
				ScheduleType = ScheduleType,
				Interval = Interval,
				Frequency = Frequency,
				ScheduledTimes = ScheduledTimes,
				ScheduleEnabled = ScheduleEnabled,
			};

			UpdateSchedulingTimes(schedule, previousSchedule);

			return schedule;
		}

		/// <summary>
		/// A ScheduleType of 0 or below fails. A null Frequency passes, but a Frequency whose
		/// numeric value is 0 or below fails.
		/// </summary>
		public bool IsValid()
		{
			if (ScheduleType <= 0) { return false; }
			if (Frequency.HasValue) { return (int) Frequency.Value > 0; }
			return true;
		}

		private void UpdateSchedulingTimes(Schedule schedule, Schedule previousSchedule)
		{
			if (previousSchedule != null)
			{
				schedule.BaseTime = previousSchedule.BaseTime;
				schedule.LastCompletionTime = previousSchedule.LastCompletionTime;
			}

			//if schedule is daily
			if ((schedule.ScheduleType == ScheduleType.Interval) && (schedule.ScheduledTimes.Count >= 1))
			{
				//daily
				//determine basetime from scheduled times
				var parts = GeoNetScheduler.SplitHHMM(schedule.ScheduledTimes[0]);
				// When the first entry cannot be split, BaseTime keeps the value copied from
				// previousSchedule, or stays unset when there was none.
				if (parts != null)
				{
					// BaseTime is yesterday's date at the scheduled hour and minute in local time,
					// then converted to UTC, so it lies before the current time. For example, at
					// any time on the 10th with "02:30", BaseTime is 02:30 local on the 9th.
					var now = DateTime.Now.AddDays(-1);
					var baseTime = new DateTime(now.Year, now.Month, now.Day, parts[0], parts[1], 0, DateTimeKind.Local);
					schedule.BaseTime = baseTime.ToUniversalTime();
				}
			}
		}
	}
}
