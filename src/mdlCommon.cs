/*
 * Loads the program's settings from the Windows registry into the shared strctMySubject structure
 * and the pb_ fields, then decides from those values whether the user is registered. ReadRegistry
 * reads machine-wide paths, proxy and registration data from HKEY_LOCAL_MACHINE and per-user
 * options from HKEY_CURRENT_USER, filling in defaults for empty per-user values. Every per-subject
 * key path is built from strctMySubject.sSubjectNameEN, so that field has to be set before
 * ReadRegistry runs. IsUserRegistDone then uses the sRegKey, sSerialKey and dtInstallDate fields
 * that ReadRegistry loaded, and stores its outcome in pb_nWebUpdateInfo.
 */
using System;
using System.IO;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using WebUpdateT.My;

namespace WebUpdateT
{
	internal sealed partial class mdlCommon
	{
		private static void ReadRegistry()
		{
			// The outer catch shows one message box for any failure and then returns. Fields
			// assigned before the failing read keep their new values, and the later ones keep
			// whatever they held before.
			try
			{
				strctMySubject.sInstallDirMain = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010", "InstallDirMain", ""));
				string sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010", "UseProxy", "")));
				// An empty value gives false. Otherwise the flag is true only when the lowercased
				// text equals "true", so "True" gives true and "yes" gives false.
				pb_bUseProxy = BooleanType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, Operators.CompareString("true", sValue.ToLower(), false) == 0, false));
				pb_sProxyURL = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010", "ProxyURL", ""));
				pb_sProxyPort = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010", "ProxyPort", "80"));
				strctMySubject.sInitInstallDir = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "InstallDir", ""));
				strctMySubject.sDatabaseDir = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "DatabaseDir", ""));
				strctMySubject.sInitTempDir = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "TempDir", ""));
				// Keeps only the first character of the temp directory, so "D:\Temp" gives "D".
				strctMySubject.sInitTempDrive = Strings.Left(strctMySubject.sInitTempDir, 1);
				// Eleven slots let the suffixes 06 to 10 be used directly as indexes 6 to 10.
				// Slots 0 to 5 are never filled here.
				strctMySubject.sDataDir = new string[11];
				sValue = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "DataDir06", ""));
				strctMySubject.sDataDir[6] = sValue;
				// The flag is set only for a configured path that is missing on disk. An empty
				// value leaves the flag as it already was and does not clear it.
				if (Operators.CompareString("", sValue, false) != 0 && !Directory.Exists(sValue))
				{
					pb_bRefNone2006 = true;
				}
				sValue = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "DataDir07", ""));
				strctMySubject.sDataDir[7] = sValue;
				if (Operators.CompareString("", sValue, false) != 0 && !Directory.Exists(sValue))
				{
					pb_bRefNone2007 = true;
				}
				sValue = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "DataDir08", ""));
				strctMySubject.sDataDir[8] = sValue;
				if (Operators.CompareString("", sValue, false) != 0 && !Directory.Exists(sValue))
				{
					pb_bRefNone2008 = true;
				}
				sValue = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "DataDir09", ""));
				strctMySubject.sDataDir[9] = sValue;
				if (Operators.CompareString("", sValue, false) != 0 && !Directory.Exists(sValue))
				{
					pb_bRefNone2009 = true;
				}
				sValue = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "DataDir10", ""));
				strctMySubject.sDataDir[10] = sValue;
				if (Operators.CompareString("", sValue, false) != 0 && !Directory.Exists(sValue))
				{
					pb_bRefNone2010 = true;
				}
				strctMySubject.sSourceDir = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "SourceDir", ""));
				// Concatenating with "" turns a null result, returned when the key does not exist,
				// into an empty string before conversion. The HKEY_CURRENT_USER reads and UseProxy
				// use this, while the other HKEY_LOCAL_MACHINE reads rely on the "" default alone.
				strctMySubject.sDefTemplate = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "DefaultTemplate", "")));
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "IndexSelect", "")));
				// The per-user reads below share one pattern. An empty value falls back to a fixed
				// default, and here an empty IndexSelect gives "Normal".
				strctMySubject.sZenbunKensakuPreView = StringType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, sValue, "Normal"));
				strctMySubject.sInstallFlag = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "InstallFlag", "")));
				// Only the 2006 to 2010 selections come from the registry. The 2000 to 2005 flags
				// are always reset to false.
				strctMySubject.b2000 = false;
				strctMySubject.b2001 = false;
				strctMySubject.b2002 = false;
				strctMySubject.b2003 = false;
				strctMySubject.b2004 = false;
				strctMySubject.b2005 = false;
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "Select06", "")));
				strctMySubject.b2006 = BooleanType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, Operators.CompareString("true", sValue.ToLower(), false) == 0, false));
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "Select07", "")));
				strctMySubject.b2007 = BooleanType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, Operators.CompareString("true", sValue.ToLower(), false) == 0, false));
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "Select08", "")));
				strctMySubject.b2008 = BooleanType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, Operators.CompareString("true", sValue.ToLower(), false) == 0, false));
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "Select09", "")));
				strctMySubject.b2009 = BooleanType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, Operators.CompareString("true", sValue.ToLower(), false) == 0, false));
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "Select10", "")));
				strctMySubject.b2010 = BooleanType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, Operators.CompareString("true", sValue.ToLower(), false) == 0, false));
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "TestMakeOption", "")));
				strctMySubject.sTestMakeOption = StringType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, sValue, "Auto"));
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "TestMakeRecord", "")));
				strctMySubject.sTestMakeHistory = StringType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, sValue, "yes"));
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "TestMondaiOrder", "")));
				// Conversion.Val reads only a leading number, so "3abc" gives 3 and "abc" gives 0.
				// An empty value also gives 0.
				strctMySubject.iTestMakeOrder = IntegerType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, Conversion.Val(sValue), 0));
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "TestOutputInfo", "")));
				strctMySubject.sTestOutPutInfo = StringType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, sValue, "11100000"));
				strctMySubject.sInitWpApp = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "WpApp", "")));
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "WebUpdateMode", "")));
				// An empty WebUpdateMode gives 1. Non-empty text goes through Val in the same way
				// as TestMondaiOrder.
				strctMySubject.iUpdateMode = IntegerType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, Conversion.Val(sValue), 1));
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "WebUpdateFile", "")));
				strctMySubject.sUpdateFile = StringType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, sValue, "10011111"));
				// These INFO-subkey reads supply the registration key, serial number and install
				// date that IsUserRegistDone checks.
				strctMySubject.sCompanyName = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN + "\\INFO", "COMPANYNAME", ""));
				strctMySubject.sProductName = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN + "\\INFO", "ProductName", ""));
				strctMySubject.sProductVersion = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN + "\\INFO", "ProductVersion", ""));
				strctMySubject.sUserName = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN + "\\INFO", "USERNAME", ""));
				strctMySubject.sRegKey = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN + "\\INFO", "REGKEY", ""));
				strctMySubject.sSerialKey = StringType.FromObject(MyProject.Computer.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN + "\\INFO", "SerialNum", ""));
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "UserLevel", "")));
				strctMySubject.sUserLevel = StringType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, sValue, "normal"));
				// A value that does not convert to a date throws inside the inner try, so the
				// catch below handles it instead of the outer error box.
				sValue = StringType.FromObject(MyProject.Computer.Registry.GetValue($"HKEY_LOCAL_MACHINE\\SOFTWARE\\LANRILOR\\XAM2010\\{strctMySubject.sSubjectNameEN}\\INFO", "INSTDATE", ""));
				try
				{
					strctMySubject.dtInstallDate = DateType.FromObject(sValue);
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					// Falls back to the current time and writes it back in "yyyy/MM/dd HH:mm:ss"
					// form, so later reads find a date they can parse. The 60-day window in
					// IsUserRegistDone then counts from this first failed read.
					strctMySubject.dtInstallDate = DateAndTime.Now;
					// The four SetRegValueUAC calls run in a fixed order: true, then false with
					// the INFO/INSTDATE value, then false with empty arguments, then true again.
					// Only the return value of the third call is checked, and it decides whether
					// the warning box appears.
					SetRegValueUAC(true, true, "", "", "");
					SetRegValueUAC(false, true, "INFO", "INSTDATE", Strings.Format(strctMySubject.dtInstallDate, "yyyy/MM/dd HH:mm:ss"));
					if (!SetRegValueUAC(false, true, "", "", ""))
					{
						Interaction.MsgBox("設定内容を保存できませんでした", MsgBoxStyle.Exclamation, "エラー");
					}
					SetRegValueUAC(true, true, "", "", "");
					ProjectData.ClearProjectError();
				}
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "EnableRegDialog", "")));
				// Unlike the other boolean options, these two dialog flags default to true when
				// the value is empty.
				strctMySubject.bEnableRegDialog = BooleanType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, Operators.CompareString("true", sValue.ToLower(), false) == 0, true));
				sValue = StringType.FromObject(Operators.ConcatenateObject("", MyProject.Computer.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN, "EnableNendoDialog", "")));
				strctMySubject.bEnableNendoDialog = BooleanType.FromObject(Interaction.IIf(Operators.CompareString(sValue, "", false) != 0, Operators.CompareString("true", sValue.ToLower(), false) == 0, true));
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				// Err().Number and Description describe the exception that SetProjectError
				// recorded just above.
				Interaction.MsgBox("(ReadRegistry)エラー：" + Conversions.ToString(Information.Err().Number) + "\r\n" + Information.Err().Description);
				ProjectData.ClearProjectError();
			}
		}

		/// <summary>
		/// Returns true only when the stored registration key matches the key generated from the
		/// serial number. As a side effect it sets pb_nWebUpdateInfo to -1 when registered, or to
		/// the number of days left in a 60-day window after install, never below 0.
		/// </summary>
		public static bool IsUserRegistDone()
		{
			bool bRegistered = false;
			// Both values must be non-blank after trimming. If either is blank the check is
			// skipped and the user counts as unregistered.
			if (Operators.CompareString(Strings.Trim(strctMySubject.sRegKey), "", false) != 0 && Operators.CompareString(Strings.Trim(strctMySubject.sSerialKey), "", false) != 0)
			{
				// The comparison is case-sensitive, so a key that differs only in letter case
				// fails. On a mismatch WriteRegistInfo is called with an empty string.
				if (Operators.CompareString(mdlKeygen.Generate(strctMySubject.sSerialKey), strctMySubject.sRegKey, false) != 0)
				{
					WriteRegistInfo("");
				}
				else
				{
					bRegistered = true;
				}
			}
			if (bRegistered)
			{
				// -1 marks a registered user. It is the only value that makes the return value at
				// the end true.
				pb_nWebUpdateInfo = -1;
			}
			else
			{
				// Counts the days from now to the install date plus 60. For an install 45 days ago
				// the result is about 15. The checked cast throws if the day count does not fit in
				// an int.
				pb_nWebUpdateInfo = checked((int)DateAndTime.DateDiff(DateInterval.Day, DateAndTime.Now, DateAndTime.DateAdd(DateInterval.Day, 60.0, strctMySubject.dtInstallDate), FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1));
				// Once the window has passed the count turns negative, for example -10 at 70 days
				// after install. It is clamped to 0 so that a negative value is never mistaken for
				// the registered state.
				if (pb_nWebUpdateInfo <= 0)
				{
					pb_nWebUpdateInfo = 0;
				}
			}
			// Unregistered users always leave a value of 0 or more here, so they get false.
			return pb_nWebUpdateInfo < 0;
		}
	}
}
