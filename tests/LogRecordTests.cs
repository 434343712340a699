/*
 * Checks how LogRecord.LogFile chooses its file. Each entry is appended with a separator line, and
 * the smallest existing file takes the next entry. Once every file is past a size limit, a new
 * file named after the current date and time is started. Both tests first empty the log folder,
 * found as the single subfolder of "C:", so files left by earlier runs cannot change which file is
 * smallest.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LsDataAccess;
using Xunit;

namespace LsDataAccess.Tests
{
	// LogRecord writes under the folder that its code names, relative to the working
	// folder on this OS; the tests find it as the one folder under "C:".
	public class LogRecordTests
	{
		private const string SEPARATOR = "-----------------*****----------------";

		private static string ClearLogFolder()
		{
			// Logging once makes sure the folder exists before it is looked up; Single throws
			// unless exactly one folder is there.
			LogRecord.LogFile("make the folder");
			string sDir = Directory.GetDirectories("C:").Single();
			foreach (string sFile in Directory.GetFiles(sDir))
				File.Delete(sFile);
			return sDir;
		}

		[Fact]
		public void TwoEntriesGoToLogTxtEachWithSeparator()
		{
			string sDir = ClearLogFolder();
			LogRecord.LogFile("first entry");
			LogRecord.LogFile("second entry");

			Assert.Equal(new[] { "log.txt" }, Directory.GetFiles(sDir).Select(Path.GetFileName));
			string[] lines = File.ReadAllLines(Path.Combine(sDir, "log.txt"));
			Assert.Equal(4, lines.Length);
			Assert.EndsWith("-->first entry", lines[0]);
			Assert.Equal(SEPARATOR, lines[1]);
			Assert.EndsWith("-->second entry", lines[2]);
			Assert.Equal(SEPARATOR, lines[3]);
		}

		[Fact]
		public void SmallestFileTakesTheEntryUntilItIsFull()
		{
			string sDir = ClearLogFolder();
			File.WriteAllText(Path.Combine(sDir, "log.txt"), new string('x', 100));
			File.WriteAllText(Path.Combine(sDir, "a_log.txt"), new string('x', 10));
			File.WriteAllText(Path.Combine(sDir, "b_log.txt"), new string('x', 50));
			LogRecord.LogFile("to the smallest");
			Assert.Contains("to the smallest", File.ReadAllText(Path.Combine(sDir, "a_log.txt")));
			Assert.Equal(100, new FileInfo(Path.Combine(sDir, "log.txt")).Length);
			Assert.Equal(50, new FileInfo(Path.Combine(sDir, "b_log.txt")).Length);

			// once even the smallest passes 266334 bytes, a new dated file is started
			string sFull = new string('x', 266335);
			foreach (string sFile in Directory.GetFiles(sDir))
				File.WriteAllText(sFile, sFull);
			LogRecord.LogFile("to a new file");
			// The dated name is the only one longer than the nine characters of a_log.txt and
			// b_log.txt.
			string sNew = Directory.GetFiles(sDir).Select(Path.GetFileName).Single(s => s.Length > 9);
			Assert.Matches(new Regex(@"^\d{8}_\d{6}_log\.txt$"), sNew);
			Assert.StartsWith(LogRecord.GetNowDate() + "_", sNew);
			Assert.Contains("to a new file", File.ReadAllText(Path.Combine(sDir, sNew)));
		}
	}
}
