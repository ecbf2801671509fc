/*
 * Returns a new list with the first substringLength characters cut from each path, so 5 turns
 * "/root/a.txt" into "/a.txt".
 */
using System.Collections.Generic;

namespace VelsaLia.UI {
	internal class PublisherUtilities {
		public static List<string> TrimPathList(IEnumerable<string> paths, int substringLength) {
			List<string> list = new List<string>(paths);
			for (int i = 0; i < list.Count; i++) {
				list[i] = list[i].Substring(substringLength);
			}
			return list;
		}
	}
}
