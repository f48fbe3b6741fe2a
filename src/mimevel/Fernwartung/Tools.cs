using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace mimevel.Fernwartung
{
	public class Tools
	{
		internal static byte[] ToBytes(string msg) { return System.Text.Encoding.UTF8.GetBytes(msg); }
		static string FileMD5Sum(string path)
		{
			return MD5Sum(File.ReadAllBytes(path));
		}

		static string MD5Sum(byte[] bytes)
		{
			return Convert.ToBase64String(MD5.Create().ComputeHash(bytes));
		}
		static string MD5Sum(Stream stm)
		{
			return Convert.ToBase64String(MD5.Create().ComputeHash(stm));
		}
		/// <summary>
		/// Writes the embedded resource to ApplicationData\mimevel\Fernwartung only when the file
		/// is missing or its MD5 differs. The path is returned even if writing failed, after a
		/// message box.
		/// </summary>
		internal static string UpdateLocalAppDataAssemblyFromResource(string resourceDllName, string nativeDllName)
		{
			string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			string mimevelPath = appDataFolder + @"\mimevel";
			string myPath = mimevelPath + @"\Fernwartung";
			string dllPath = myPath + @"\" + nativeDllName;

			var dllStream = typeof(Tools).Assembly.GetManifestResourceStream(resourceDllName);
			string newDLLMD5 = MD5Sum(dllStream);

			if (!File.Exists(dllPath) || FileMD5Sum(dllPath) != newDLLMD5)
			{
				try
				{
					Directory.CreateDirectory(mimevelPath);
					Directory.CreateDirectory(myPath);
					using (var fs = new FileStream(dllPath, FileMode.Create)) {
						// Rewind, because the MD5 check read the stream to its end.
						dllStream.Position = 0;
						dllStream.CopyTo(fs);
					}
				}catch(Exception e) {
					MessageBox.Show("Could not write " + dllPath + "\r\n" + e.Message);
				}
			}
			return dllPath;
		}
	}
}
