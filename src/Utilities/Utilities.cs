/*
 * Reads the running assembly's file version and builds a short tag from a string's hash.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;

namespace CalvaVo.Utilities;

public static class Utilities
{
	public static string GetAppVersion()
	{
		return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location)?.FileVersion;
	}

	public static string GenerateSha256Hash(string input)
	{
		using (SHA256 sha256Hash = SHA256.Create())
		{
			string str = Convert.ToHexString(sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(input))).ToUpper();

			// The hex form of a SHA-256 digest is 64 characters, so the result is always a space,
			// an opening parenthesis, the first four hex digits and a closing parenthesis.
			return " (" + str[..Math.Min(4, str.Length)] + ")";
		}
	}
}
