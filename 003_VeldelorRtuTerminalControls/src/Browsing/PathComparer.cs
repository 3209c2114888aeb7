using System;
using System.Collections.Generic;

namespace Veldelor.RtuTerminal.Controls.Browsing
{
    /// <summary>
    /// Compares path keys so that entries differing only by surrounding whitespace or trailing
    /// backslashes count as one key.
    /// </summary>
    public class PathComparer : IEqualityComparer<string>
    {
		/// <summary>
		/// Determines whether the specified key is equal to another specified key.
		/// Surrounding whitespace and trailing backslashes are ignored.
		/// </summary>
		/// <param name="x">The first key to compare.</param>
		/// <param name="y">The second key to compare.</param>
		/// <returns>True if the keys are equal and false otherwise.</returns>
		public bool Equals(string x, string y)
		{
			string xName = TransformName(x);
			string yName = TransformName(y);

			return string.Equals(xName, yName);
		}

		/// <summary>
		/// Returns a hash code for the specified key.
		/// </summary>
		/// <param name="obj">The string for which a hash code is to be returned.</param>
		/// <returns>A hash code for the specified string.</returns>
		public int GetHashCode(string obj)
		{
			// The hash uses the same transform as Equals, so "C:\Data\" and "C:\Data" land in the
			// same bucket.
			return TransformName(obj).GetHashCode();
		}

		/// <summary>
		/// Transforms the specified string to a standard format and assumes that all names are paths.
		/// </summary>
		public static string TransformName(string name)
		{
			// Null and empty are returned unchanged. The comparison after transforming stays
			// case-sensitive.
			if (string.IsNullOrEmpty(name))
			{
				return name;
			}

			// For example, " C:\Data\\ " becomes "C:\Data".
			return name.Trim().TrimEnd('\\');
		}
	}
}
