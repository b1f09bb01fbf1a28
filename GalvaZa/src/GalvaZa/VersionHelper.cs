/*
 * Compares dotted or comma-separated numeric version strings component by component.
 * IsUpdateNeeded reports whether either the from or the to version is newer than the installed
 * one.
 */
using System;
using System.Linq;

namespace GalvaZa
{
	class VersionHelper
	{
		public static bool IsNewVersion(string newVersion, string oldVersion)
		{
			string[] v1 = newVersion.Split(new char[] { '.', ',' });
			string[] v2 = oldVersion.Split(new char[] { '.', ',' });
			// Versions with different component counts never count as newer: "1.2" vs "1.1.0"
			// gives false. "1.2.10" vs "1.2.9" gives true, and non-numeric parts make Int32.Parse
			// throw.
			if (v1.Length != v2.Length)
			{
				return false;
			}
			int i, v1int , v2int ;
			for (i = 0; i != Math.Min(v1.Length, v2.Length); i++)
			{
				v1int = Int32.Parse(v1[i]);
				v2int = Int32.Parse(v2[i]);
				if (v1int != v2int)
				{
					return (v1int > v2int);
				}
			}
			return false;
		}

		public static bool IsUpdateNeeded(string updateFromVersion, string updateToVersion, string currentVersion)
		{
			if (String.IsNullOrEmpty(currentVersion))
			{
				return false;
			}
			if (IsNewVersion(updateFromVersion,currentVersion))
			{
				return true;
			}
			if (IsNewVersion(updateToVersion, currentVersion))
			{
				return true;
			}
			return false;
		}
	}
}
