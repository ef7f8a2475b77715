// Stand-in for the host database system that a jalroVex jrcs server runs on: the conversion
// codes that iconv and oconv take.

using System;
using System.Globalization;
using jalroVex.jrcs;

namespace JrcsServer
{
	/// <summary>
	/// D (day numbers, day 0 being 31 DEC 1967), MCU, MCL and MDn (n implied decimal places).
	/// </summary>
	internal static class Conversions
	{
		private static readonly DateTime DayZero = new DateTime(1967, 12, 31);

		internal static int Today()
		{
			return (DateTime.Today - DayZero).Days;
		}

		/// <summary>
		/// Converts a value; input that does not fit the code gives "" on input conversion and
		/// the value unchanged on output conversion.
		/// </summary>
		/// <exception cref="JException">JE_INVALID_PARM for an unknown code.</exception>
		internal static string Convert(string source, string code, bool toInternal)
		{
			code = code.ToUpperInvariant();
			CultureInfo invariant = CultureInfo.InvariantCulture;
			int places;
			if (code == "MCU" || code == "MCL")
			{
				// Marks are letters in code page 1252 but keep their case.
				char[] chars = source.ToCharArray();
				for (int i = 0; i < chars.Length; i++)
				{
					if (chars[i] < JDynArray.SVM || chars[i] > JDynArray.AM)
					{
						chars[i] = code == "MCU" ? char.ToUpperInvariant(chars[i]) : char.ToLowerInvariant(chars[i]);
					}
				}
				return new string(chars);
			}
			if (code == "D")
			{
				DateTime date;
				int day;
				if (toInternal && DateTime.TryParseExact(source, "d MMM yyyy", invariant, DateTimeStyles.None, out date))
				{
					return (date - DayZero).Days.ToString(invariant);
				}
				if (!toInternal && int.TryParse(source, NumberStyles.Integer, invariant, out day))
				{
					return DayZero.AddDays(day).ToString("dd MMM yyyy", invariant).ToUpperInvariant();
				}
			}
			else if (code.StartsWith("MD") && int.TryParse(code.Substring(2), NumberStyles.None, invariant, out places))
			{
				decimal scale = (decimal)Math.Pow(10, places);
				decimal number;
				if (decimal.TryParse(source, NumberStyles.Number, invariant, out number))
				{
					return toInternal ? Math.Round(number * scale).ToString(invariant) : (number / scale).ToString("F" + places, invariant);
				}
			}
			else
			{
				throw new JException(JErrorConstants.JE_INVALID_PARM);
			}
			return toInternal ? "" : source;
		}
	}
}
