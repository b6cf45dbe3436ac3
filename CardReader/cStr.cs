using System.Text.RegularExpressions;

namespace CardReader
{
	public static class cStr
	{
		/// <summary>
		/// Puts Params[0] in place of #1, Params[1] in place of #2, and so on, in one pass, so a
		/// value that itself holds "#2" stays as it is.
		/// </summary>
		public static string ParamStr(string Source, string[] Params)
		{
			return Regex.Replace(Source, @"#(\d+)", delegate(Match m)
			{
				int n = int.Parse(m.Groups[1].Value);
				return (n >= 1 && n <= Params.Length) ? Params[n - 1] : m.Value;
			});
		}
	}
}
