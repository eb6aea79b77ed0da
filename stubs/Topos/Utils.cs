// Stand-in for the host framework's utilities (Topos.Utils, Topos.Utility): the date selection of a query and
// the formatting of values to significant figures.
using System;
using System.Runtime.Serialization;

namespace Topos.Utils
{
	/// <summary>
	/// A date selection: fixed dates, or the last days, or the last weeks up to now
	/// </summary>
	public class DateTimeParams
	{
		public enum DateSelectType
		{
			Fixed,
			Days,
			Weeks
		}

		public DateTimeParams()
		{
			SelectType = DateSelectType.Fixed;
			Days = 1;
			Weeks = 1;
			StartDate = DateTime.Today;
			EndDate = DateTime.Today.AddDays(1);
		}

		public DateSelectType SelectType { get; set; }
		public int Days { get; set; }
		public int Weeks { get; set; }
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }

		/// <summary>
		/// Recomputes a relative selection up to now; true when it did
		/// </summary>
		public bool InitStartEndDate()
		{
			if (SelectType == DateSelectType.Fixed)
			{
				return false;
			}
			EndDate = DateTime.Now;
			StartDate = EndDate.AddDays(SelectType == DateSelectType.Days ? -Days : -7 * Weeks);
			return true;
		}

		public void SaveItems(SerializationInfo info)
		{
			info.AddValue("DateTimeSelect", (int)SelectType);
			info.AddValue("DateTimeDays", Days);
			info.AddValue("DateTimeWeeks", Weeks);
			info.AddValue("DateTimeStart", StartDate);
			info.AddValue("DateTimeEnd", EndDate);
		}

		public void LoadItems(SerializationInfo info)
		{
			SelectType = (DateSelectType)info.GetInt32("DateTimeSelect");
			Days = info.GetInt32("DateTimeDays");
			Weeks = info.GetInt32("DateTimeWeeks");
			StartDate = info.GetDateTime("DateTimeStart");
			EndDate = info.GetDateTime("DateTimeEnd");
		}

		/// <summary>
		/// Takes the date selection of a query saved before DateTimeParams: its type by name
		/// ("Fixed", "Days" or "Weeks"), the days, the weeks and the fixed dates
		/// </summary>
		public void BackwardCompInit(string selectType, int days, int weeks, DateTime startDate, DateTime endDate)
		{
			DateSelectType select;
			SelectType = Enum.TryParse(selectType, true, out select) ? select : DateSelectType.Fixed;
			Days = days;
			Weeks = weeks;
			StartDate = startDate;
			EndDate = endDate;
		}
	}
}

namespace Topos.Utility
{
	public class Utils
	{
		/// <summary>
		/// The value to the number of significant figures, as text (1.5 to 4 figures gives "1.500")
		/// </summary>
		public static string FormatDoubleSigFigs(double value, int numSigFigs)
		{
			if (value == 0)
			{
				return "0";
			}
			int decimals = numSigFigs - 1 - (int)Math.Floor(Math.Log10(Math.Abs(value)));
			if (decimals > 0)
			{
				return Math.Round(value, Math.Min(decimals, 15), MidpointRounding.AwayFromZero).ToString("F" + decimals);
			}
			double scale = Math.Pow(10, -decimals);
			return (Math.Round(value / scale, MidpointRounding.AwayFromZero) * scale).ToString("F0");
		}
	}
}
