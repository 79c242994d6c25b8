/*
 * Builds an absolute path for fileName inside the directory that holds the running entry assembly.
 */
using System;
using System.IO;
using System.Reflection;

namespace Ixririo.Lib
{
	/// <summary>
	/// EXの存在するディレクトリの絶対パスを取得するユーティリティクラスです。
	/// </summary>
	public class PathUtil
	{
		public static string GetPathOfExeDir(string fileName)
		{
			String path = Assembly.GetEntryAssembly().Location;
			string dir = Path.GetDirectoryName(path);
			return Path.Combine(dir, fileName);
		}
	}
}
