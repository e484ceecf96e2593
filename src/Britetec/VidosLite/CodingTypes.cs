/*
 * Converts between CodingType values, integer codes and name strings, using each name's position
 * in one static array as its enum value.
 */
using System;

namespace Britetec.VidosLite
{
	public class CodingTypes
	{
		public CodingTypes()
		{
		}
		public static CodingType GetType(int type) {
			if (type >= 0 && type < TypeStringList.Length) {
				return (CodingType)type;
			}
			return CodingType.Unknown;
		}
		public static CodingType GetType(string type) {
			for (int i=0; i<TypeStringList.Length; i++) {
				// The comparison is exact and case-sensitive, so "mpeg2" matches nothing and
				// yields Unknown.
				if (type == TypeStringList[i]) {
					return (CodingType)i;
				}
			}
			return CodingType.Unknown; // if we don't match fall through
		}
		public static string GetTypeString(CodingType type) {
			if ((int)type < TypeStringList.Length) {
				return TypeStringList[(int)type];
			} else {
				return "Unknown";
			}
		}
		public static string GetTypeString(int type) {
			if (type >= 0 && type < TypeStringList.Length) {
				return TypeStringList[type];
			} else {
				return "Unknown";
			}
		}
		public static String[] GetTypeStringList() {
			return TypeStringList;
		}
		/// <summary>
		/// The array's order defines the mapping, so index 1 casts to (CodingType)1 and maps back
		/// to "MPEG2".
		/// </summary>
		static String[] TypeStringList = {
			"Unknown", "MPEG2", "MPEG4"
		};
	}		
}
