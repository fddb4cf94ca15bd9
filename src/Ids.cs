/*
 * Reads an object type from the character after a four-character prefix, or after "temp:" when
 * present. A–Z map to 0–25, a–z to 26–51 and 0–9 to 52–61, so 'O' gives FOLDER (14). IDs shorter
 * than 6 return -1, "navigation:" IDs return 78, and other characters throw.
 */
using System;

namespace Desktop
{
	public class Ids
	{
		public const int THREAD = 0;
		public const int FOLDER = 14;
		public const int NAVIGATION_OBJECT = 78;

		public static int GetType(string id)
		{
			if (id.Length < 6)
			{
				return -1;
			}
			else if (id.StartsWith("navigation:"))
			{
				return NAVIGATION_OBJECT;
			}
			else
			{
				var prefixLength = id.StartsWith("temp:") ? 5 : 4;
				var c = id[prefixLength];
				int type;
				if (c >= 'A' && c <= 'Z')
				{
					type = c - 'A';
				}
				else if (c >= 'a' && c <= 'z')
				{
					type = 26 + (c - 'a');
				}
				else if (c >= '0' && c <= '9')
				{
					type = 52 + (c - '0');
				}
				else
				{
					throw new Exception("Unknown type for ID: " + id);
				}
				return type;
			}
		}
	}
}
