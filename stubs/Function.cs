// Stand-in for the script hook's native calls: each native answers what the host last set for
// it, whatever the arguments; unset, false or an empty text.
using System.Collections.Generic;

namespace GTA.Native
{
	public static class Function
	{
		public static Dictionary<string, object> Answers = new Dictionary<string, object>();

		public static T Call<T>(string name, params object[] arguments)
		{
			object answer;
			if (Answers.TryGetValue(name, out answer) && answer is T)
				return (T)answer;
			return typeof(T) == typeof(string) ? (T)(object)"" : default(T);
		}
	}
}
