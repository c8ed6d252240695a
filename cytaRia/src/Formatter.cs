/*
 * Turns durations, byte counts and counted nouns into short English phrases; both rounding methods
 * pick one band by size and use ToPluralIfNeeded for the unit words.
 */
using System;
using System.Linq;

namespace cytaRia {
	public static class Formatter {
		/// <summary>
		/// Below each five-unit mark two truncated components are shown, otherwise one rounded
		/// unit; for example 150.7 seconds gives "2 minutes 30 seconds", and 59.6 seconds rounds to
		/// "60 seconds".
		/// </summary>
		public static string RoundTimeSpan(TimeSpan value) {
			// Any negative span lands here, so minus 90 seconds gives "-90 seconds".
			if (value.TotalMinutes < 1) { // only seconds
				var roundedSeconds = (int)Math.Round(value.TotalSeconds);
				return String.Format("{0} {1}", roundedSeconds,
					ToPluralIfNeeded(roundedSeconds, "second"));
			}

			if (value.TotalMinutes < 5) { // data is important enough to show
				int minutes = value.Minutes;
				int seconds = value.Seconds;
				return String.Format("{0} {1} {2} {3}",
					minutes, ToPluralIfNeeded(minutes, "minute"),
					seconds, ToPluralIfNeeded(seconds, "second")
					);
			}

			if (value.TotalHours < 1) { // only minutes
				var roundedMinutes = (int)Math.Round(value.TotalMinutes);
				return String.Format("{0} {1}", roundedMinutes,
					ToPluralIfNeeded(roundedMinutes, "minute"));
			}

			if (value.TotalHours < 5) { // worth note
				int hours = value.Hours;
				int minutes = value.Minutes;
				return String.Format("{0} {1} {2} {3}",
					hours, ToPluralIfNeeded(hours, "hour"),
					minutes, ToPluralIfNeeded(minutes, "minute")
					);
			}

			if (value.TotalDays < 1) { // only hours
				var roundedHours = (int)Math.Round(value.TotalHours);
				return String.Format("{0} {1}", roundedHours, ToPluralIfNeeded(roundedHours, "hour"));
			}

			if (value.TotalDays < 5) { // worth note
				int days = value.Days;
				int hours = value.Hours;
				return String.Format("{0} {1} {2} {3}",
					days, ToPluralIfNeeded(days, "day"),
					hours, ToPluralIfNeeded(hours, "hour")
					);
			}
			// only days
			var roundedDays = (int)Math.Round(value.TotalDays);
			return String.Format("{0} {1}", roundedDays, ToPluralIfNeeded(roundedDays, "day"));
		}

		/// <summary>
		/// Units step by 1024. Bands under ten units show one decimal in the current culture, so
		/// 1536 gives "1.5 KB"; larger bands round to whole units.
		/// </summary>
		public static string RoundByteLength(long length, bool shortNames = false) {
			if (length < 1024) { // bytes
				// length is below 1024 here, so the int cast for the plural check loses nothing;
				// only "byte" gets a singular form, and the other units are written plural even
				// for 1.0.
				return shortNames ?
					String.Format("{0} B", length) :
					String.Format("{0} {1}", length, ToPluralIfNeeded((int)length, "byte"));
			}

			if (length < 10 * 1024) {
				// 1 kilobyte or more, but less than ten kilobytes: show a fractional kbytes
				double kilobytes = (double)length / 1024;
				return shortNames ?
					String.Format("{0:F1} KB", kilobytes) : String.Format("{0:F1} kilobytes", kilobytes);
			}

			if (length < 1024 * 1024) {
				// 10 kilobytes or more, but less than megabyte: show whole kbytes
				var kilobytes = Math.Round((double)length / 1024);
				return shortNames ?
					String.Format("{0} KB", kilobytes) : String.Format("{0} kilobytes", kilobytes);
			}

			if (length < 10 * 1024 * 1024) {
				// 1 megabytes or more, but less than 10 megabytess: show one decimal digit of megabytes
				double megabytes = (double)length / (1024 * 1024);
				return shortNames ?
					String.Format("{0:F1} MB", megabytes) : String.Format("{0:F1} megabytes", megabytes);
			}

			if (length < 1024 * 1024 * 1024) {
				// 10 megabytes or more, but less than gigabyte: show whole megabytes
				double megabytes = Math.Round((double)length / (1024 * 1024));
				return shortNames ?
					String.Format("{0} MB", megabytes) : String.Format("{0} megabytes", megabytes);
			}

			// The long cast is needed because ten gibibytes is beyond int range, so the product
			// would overflow in int arithmetic.
			if (length < (long)10 * 1024 * 1024 * 1024) {
				// 1 gigabytes or more, but less than 10 gigabytes: show one decimal digit of gigabytes
				double gigabytes = (double)length / (1024 * 1024 * 1024);
				return shortNames ?
					String.Format("{0:F1} GB", gigabytes) : String.Format("{0:F1} gigabytes", gigabytes);
			}

			// 10 gigabytes or more: show whole gigabytes
			double value = Math.Round((double)length / (1024 * 1024 * 1024));
			return shortNames ?
				String.Format("{0} GB", value) : String.Format("{0} gigabytes", value);

		}

		/// <summary>
		/// Only a quantity of exactly 1 yields the singular, so 0 and negatives are plural. A given
		/// plural wins; otherwise "box" becomes "boxes", "city" becomes "cities" and "key" becomes
		/// "keys".
		/// </summary>
		public static string ToPluralIfNeeded(int quantity, string singular, string plural = null) {
			if (quantity == 1) {
				return singular;
			}
			return plural ?? (
				singular.EndsWithSLikeSound() ? singular + "es" :
				singular.EndsWithConsonantAndY() ? singular.Substring(0, singular.Length - 1) + "ies" :
				singular + "s"
			);
		}

		#region Helper methods
		private static bool EndsWithSLikeSound(this string word) {
			string[] sLikeEndings = { "s", "x", "ch" };
			foreach (var ending in sLikeEndings) {
				if (word.EndsWith(ending, StringComparison.InvariantCultureIgnoreCase)) {
					return true;
				}
			}
			return false;
		}

		private static bool EndsWithConsonantAndY(this string word) {
			if (!word.EndsWith("y", StringComparison.InvariantCultureIgnoreCase)) {
				return false;
			}
			// A lone "y" has no preceding letter, so this guard keeps the index below from going
			// negative.
			if (word.Length < 2) {
				return false;
			}
			return !word[word.Length - 2].IsVowel();
		}
		/// <summary>
		/// The set includes w and y, so a word ending in "wy" or "yy" just takes "s".
		/// </summary>
		static readonly char[] vowelLetters = { 'w', 'e', 'y', 'u', 'i', 'o', 'a' };
		private static bool IsVowel(this char c) {
			return vowelLetters.Contains(Char.ToLowerInvariant(c));
		}
		#endregion
	}
}
