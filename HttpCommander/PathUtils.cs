/*
 * Measures the server-and-share prefix of UNC paths and pulls out their server name.
 */
using System;
using System.IO;

namespace HttpCommander
{
	internal class PathUtils
	{
		/// <summary>
		/// Returns the index of the size-th separator after the leading pair: \\srv\sh\x with size
		/// 2 gives 8, the length of \\srv\sh; a missing last separator gives the full length, and
		/// too few components give 0.
		/// </summary>
		public static int UncPathPrefixLength(string uncPath, int size)
		{
			int pos = 1;
			for (int i = 0; i < size; i++)
			{
				if (pos + 1 >= uncPath.Length)
				{
					return 0;
				}

				pos = uncPath.IndexOf(Path.DirectorySeparatorChar, pos + 1);
				if (pos < 0)
				{
					if (i + 1 == size)
					{
						return uncPath.Length;
					}
					else
					{
						return 0;
					}
				}
			}
			return pos;
		}

		public static string GetServer(string uncPath)
		{
			if (uncPath.Length < 3)
			{
				return "";
			}
			int pos = uncPath.IndexOf('\\', 2);
			if (pos < 0)
			{
				return "";
			}
			else
			{
				return uncPath.Substring(2, pos - 2);
			}
		}
	}
}
