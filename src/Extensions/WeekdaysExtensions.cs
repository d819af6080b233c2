/*
 * Builds a Sunday-first flag array for the seven days and formats the selected days as a
 * comma-separated list of short day names, where runs of three or more consecutive days collapse
 * into a first-to-last range.
 */
using System;

namespace Platform.Extensions
{
	/// <summary>
	/// 
	/// </summary>
	public static class WeekdaysExtensions
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="sunday"></param>
		/// <param name="monday"></param>
		/// <param name="tuesday"></param>
		/// <param name="wednesday"></param>
		/// <param name="thursday"></param>
		/// <param name="friday"></param>
		/// <param name="saturday"></param>
		/// <returns></returns>
		public static bool [] GetWeekDays( bool sunday, bool monday, bool tuesday, bool wednesday, bool thursday, bool friday, bool saturday )
		{
			// Index 0 is Sunday, matching DayOfWeek numbering.
			var days = new bool[7];
			if ( sunday ) days[0] = true;
			if ( monday ) days[1] = true;
			if ( tuesday ) days[2] = true;
			if ( wednesday ) days[3] = true;
			if ( thursday ) days[4] = true;
			if ( friday ) days[5] = true;
			if ( saturday ) days[6] = true;
			return days;
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="sunday"></param>
		/// <param name="monday"></param>
		/// <param name="tuesday"></param>
		/// <param name="wednesday"></param>
		/// <param name="thursday"></param>
		/// <param name="friday"></param>
		/// <param name="saturday"></param>
		/// <returns></returns>
		public static string GetWeekDaysAsString( bool sunday, bool monday, bool tuesday, bool wednesday, bool thursday, bool friday, bool saturday )
		{
			var days = ArrayExtensions.Shift( GetWeekDays(sunday, monday, tuesday, wednesday, thursday, friday, saturday), -1 );
			var str = new System.Text.StringBuilder();
			for ( int i=0; i<7; i++ )
			{
				if ( days[i] )
				{
					if ( str.Length != 0 ) str.Append( "," );
					// Index i is named as DayOfWeek (i+1) mod 7, so index 0 reads as Monday and
					// index 6 as Sunday.
					str.Append( System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat.GetShortestDayName((DayOfWeek)((i+1)%7) ) );
					int following = 0;
					int next = i+1;
					while ( next < 7 && days[next] )
					{
						next++;
						following++;
					}
					// Monday through Wednesday has two following days and becomes a range. Monday
					// and Tuesday alone stay comma-separated.
					if ( following >= 2 )
					{
						// Skips the run so that i lands on its last day, which the next line
						// names.
						i += following;
						str.Append( "-" );
						str.Append( System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat.GetShortestDayName((DayOfWeek)((i+1)%7) ) );
					}
				}
			}
			return str.ToString();
		}
	}
}
