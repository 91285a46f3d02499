/*
 * Runs mdlCommon.Main against real registry keys under HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER,
 * then checks the static fields it leaves and the text it prints. Each test writes values under
 * its own subject name, runs Main through Run and asserts. In finally it deletes that subject's
 * keys with Remove. Writing under HKEY_LOCAL_MACHINE needs administrative rights for the test
 * process.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace WebUpdateT.Tests
{
	// One class, so the tests run one after another over mdlCommon's shared state.
	public class MainTests
	{
		private const string Machine = @"HKEY_LOCAL_MACHINE\SOFTWARE\LANRILOR\XAM2010";
		private const string User = @"HKEY_CURRENT_USER\SOFTWARE\LANRILOR\XAM2010";
		/// <summary>
		/// Writing and reading INSTDATE use the same pattern and culture, so the stored string
		/// round-trips through DateTime.Parse.
		/// </summary>
		private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

		private static string Run(string sSubject)
		{
			TextWriter stdout = Console.Out;
			StringWriter output = new StringWriter();
			// Captures Main's console output; the finally restores the real writer even when Main
			// throws, so later tests still print normally.
			Console.SetOut(output);
			try
			{
				mdlCommon.Main(new[] { sSubject });
			}
			finally
			{
				Console.SetOut(stdout);
			}
			// Trim drops the newline that WriteLine appends, so a day count compares as "50".
			return output.ToString().Trim();
		}

		private static void Remove(string sSubject)
		{
			// Passing false means a missing tree is no error, so Remove also works when a run
			// wrote nothing.
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\LANRILOR\XAM2010\" + sSubject, false);
			Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\LANRILOR\XAM2010\" + sSubject, false);
		}

		[Fact]
		public void LoadsSettingsWithDefaultsAndFlagsMissingDataDirs()
		{
			try
			{
				Registry.SetValue(Machine, "UseProxy", "TRUE");
				Registry.SetValue(Machine, "ProxyURL", "proxy.test");
				Registry.SetValue(Machine + @"\Load", "TempDir", @"D:\temp");
				// A fresh GUID path does not exist, so 2006 is expected to be flagged; empty
				// DataDir07 and the existing temp folder for DataDir08 are expected not to be.
				Registry.SetValue(Machine + @"\Load", "DataDir06", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
				Registry.SetValue(Machine + @"\Load", "DataDir07", "");
				Registry.SetValue(Machine + @"\Load", "DataDir08", Path.GetTempPath());
				Registry.SetValue(Machine + @"\Load\INFO", "ProductName", "Product");
				Registry.SetValue(Machine + @"\Load\INFO", "INSTDATE", DateTime.Now.ToString(DateFormat, CultureInfo.CurrentCulture));
				Registry.SetValue(User + @"\Load", "Select06", "True");
				Registry.SetValue(User + @"\Load", "TestMondaiOrder", "3");
				Registry.SetValue(User + @"\Load", "EnableNendoDialog", "no");

				Run("Load");

				Assert.True(mdlCommon.pb_bUseProxy);
				Assert.Equal("proxy.test", mdlCommon.pb_sProxyURL);
				// No ProxyPort was written, so the default "80" is expected.
				Assert.Equal("80", mdlCommon.pb_sProxyPort);
				// TempDir D:\temp is expected to give the drive letter "D" alone.
				Assert.Equal("D", mdlCommon.strctMySubject.sInitTempDrive);
				Assert.True(mdlCommon.pb_bRefNone2006);
				Assert.False(mdlCommon.pb_bRefNone2007);
				Assert.False(mdlCommon.pb_bRefNone2008);
				Assert.True(mdlCommon.strctMySubject.b2006);
				Assert.False(mdlCommon.strctMySubject.b2007);
				Assert.Equal(3, mdlCommon.strctMySubject.iTestMakeOrder);
				Assert.Equal(1, mdlCommon.strctMySubject.iUpdateMode);
				Assert.Equal("Normal", mdlCommon.strctMySubject.sZenbunKensakuPreView);
				Assert.Equal("11100000", mdlCommon.strctMySubject.sTestOutPutInfo);
				Assert.Equal("normal", mdlCommon.strctMySubject.sUserLevel);
				Assert.True(mdlCommon.strctMySubject.bEnableRegDialog);
				Assert.False(mdlCommon.strctMySubject.bEnableNendoDialog);
				Assert.Equal("Product", mdlCommon.strctMySubject.sProductName);

				// A value other than TRUE, such as yes, is expected to turn the proxy off.
				Registry.SetValue(Machine, "UseProxy", "yes");
				Run("Load");
				Assert.False(mdlCommon.pb_bUseProxy);
			}
			finally
			{
				// Values on the shared XAM2010 key itself are deleted one by one, because Remove
				// deletes only the subject's subtree.
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LANRILOR\XAM2010", true))
				{
					key.DeleteValue("UseProxy", false);
					key.DeleteValue("ProxyURL", false);
				}
				Remove("Load");
			}
		}

		[Fact]
		public void FirstStartWritesInstallDateAndLaterStartKeepsIt()
		{
			try
			{
				Run("First");
				string sStored = (string)Registry.GetValue(Machine + @"\First\INFO", "INSTDATE", null);
				// The first run, with no INSTDATE stored, is expected to store the loaded install
				// date in DateFormat.
				Assert.Equal(mdlCommon.strctMySubject.dtInstallDate.ToString(DateFormat, CultureInfo.CurrentCulture), sStored);

				Run("First");
				Assert.Equal(sStored, Registry.GetValue(Machine + @"\First\INFO", "INSTDATE", null));
				// The second run must keep the stored string and load it back; DateFormat holds
				// whole seconds, so the parsed value equals the field.
				Assert.Equal(DateTime.Parse(sStored, CultureInfo.CurrentCulture), mdlCommon.strctMySubject.dtInstallDate);
			}
			finally
			{
				Remove("First");
			}
		}

		[Fact]
		public void PrintsWebUpdateDaysLeftInSixtyDayWindow()
		{
			try
			{
				// Worked example: 60 days minus 9.5 leaves 50.5, which is expected as 50; at 70
				// days the expected output is 0.
				Registry.SetValue(Machine + @"\Trial\INFO", "INSTDATE", DateTime.Now.AddDays(-9.5).ToString(DateFormat, CultureInfo.CurrentCulture));
				Assert.Equal("50", Run("Trial"));

				Registry.SetValue(Machine + @"\Trial\INFO", "INSTDATE", DateTime.Now.AddDays(-70).ToString(DateFormat, CultureInfo.CurrentCulture));
				Assert.Equal("0", Run("Trial"));
			}
			finally
			{
				Remove("Trial");
			}
		}

		[Fact]
		public void MismatchedRegKeyIsClearedAndBlankSerialKeepsIt()
		{
			try
			{
				string sInstDate = DateTime.Now.ToString(DateFormat, CultureInfo.CurrentCulture);
				Registry.SetValue(Machine + @"\Serial\INFO", "INSTDATE", sInstDate);
				Registry.SetValue(Machine + @"\Serial\INFO", "REGKEY", "KEY-1234");
				Registry.SetValue(Machine + @"\Serial\INFO", "SerialNum", "SN-0001");
				Registry.SetValue(Machine + @"\NoSerial\INFO", "INSTDATE", sInstDate);
				Registry.SetValue(Machine + @"\NoSerial\INFO", "REGKEY", "KEY-1234");

				// Serial has a serial number whose generated key differs from the stored REGKEY,
				// so the run is expected to blank REGKEY.
				Run("Serial");
				Assert.Equal("", Registry.GetValue(Machine + @"\Serial\INFO", "REGKEY", null));

				// NoSerial has no SerialNum, and its REGKEY is expected to stay unchanged.
				Run("NoSerial");
				Assert.Equal("KEY-1234", Registry.GetValue(Machine + @"\NoSerial\INFO", "REGKEY", null));
			}
			finally
			{
				Remove("Serial");
				Remove("NoSerial");
			}
		}
	}
}
