/*
 * Keeps one subject's settings in shared static fields and writes registry values through a queue.
 * Main takes the subject name from its first argument, calls ReadRegistry and then
 * IsUserRegistDone, and prints pb_nWebUpdateInfo. WriteRegistInfo stores a registration key in
 * four steps: clear the queue, queue one value, flush it under HKEY_LOCAL_MACHINE, then clear
 * again.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using WebUpdateT.My;

namespace WebUpdateT
{
	internal sealed partial class mdlCommon
	{
		/// <summary>
		/// This is a mutable struct held in one static field, so members change in place through
		/// strctMySubject, and a copy taken into a local would not write back.
		/// </summary>
		public struct MySubject
		{
			public string sSubjectNameEN;
			public string sInstallDirMain;
			public string sInitInstallDir;
			public string sDatabaseDir;
			public string sInitTempDir;
			public string sInitTempDrive;
			public string[] sDataDir;
			public string sSourceDir;
			public string sDefTemplate;
			public string sZenbunKensakuPreView;
			public string sInstallFlag;
			public bool b2000;
			public bool b2001;
			public bool b2002;
			public bool b2003;
			public bool b2004;
			public bool b2005;
			public bool b2006;
			public bool b2007;
			public bool b2008;
			public bool b2009;
			public bool b2010;
			public string sTestMakeOption;
			public string sTestMakeHistory;
			public int iTestMakeOrder;
			public string sTestOutPutInfo;
			public string sInitWpApp;
			public int iUpdateMode;
			public string sUpdateFile;
			public string sCompanyName;
			public string sProductName;
			public string sProductVersion;
			public string sUserName;
			public string sRegKey;
			public string sSerialKey;
			public string sUserLevel;
			public DateTime dtInstallDate;
			public bool bEnableRegDialog;
			public bool bEnableNendoDialog;
		}

		public static MySubject strctMySubject;

		public static bool pb_bUseProxy;
		public static string pb_sProxyURL;
		public static string pb_sProxyPort;
		public static bool pb_bRefNone2006;
		public static bool pb_bRefNone2007;
		public static bool pb_bRefNone2008;
		public static bool pb_bRefNone2009;
		public static bool pb_bRefNone2010;
		public static int pb_nWebUpdateInfo;

		// Values queued by SetRegValueUAC: full key path, value name, value.
		private static readonly List<string[]> m_lstRegValues = new List<string[]>();

		/// <summary>
		/// bClear true empties the queue. Otherwise a value name queues sName = sValue under
		/// sSubKey of the subject's key (HKEY_LOCAL_MACHINE when bLocalMachine, else
		/// HKEY_CURRENT_USER), and an empty name writes every queued value and returns whether
		/// all were written.
		/// </summary>
		private static bool SetRegValueUAC(bool bClear, bool bLocalMachine, string sSubKey, string sName, string sValue)
		{
			if (bClear)
			{
				m_lstRegValues.Clear();
				return true;
			}
			// A non-empty name only queues, and nothing reaches the registry until a call with an
			// empty name; VB string comparison treats null as empty, so a null name also flushes.
			if (Operators.CompareString(sName, "", false) != 0)
			{
				// Example: subject Load, sub key INFO and bLocalMachine true give
				// HKEY_LOCAL_MACHINE\SOFTWARE\LANRILOR\XAM2010\Load\INFO.
				m_lstRegValues.Add(new string[] { (bLocalMachine ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER") + "\\SOFTWARE\\LANRILOR\\XAM2010\\" + strctMySubject.sSubjectNameEN + "\\" + sSubKey, sName, sValue });
				return true;
			}
			try
			{
				// Flushing leaves the queue filled, so callers clear it themselves; an exception
				// midway keeps the values already written and returns false.
				foreach (string[] asValue in m_lstRegValues)
				{
					MyProject.Computer.Registry.SetValue(asValue[0], asValue[1], asValue[2]);
				}
				return true;
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
				return false;
			}
		}

		private static void WriteRegistInfo(string sRegKey)
		{
			strctMySubject.sRegKey = sRegKey;
			// Clearing first drops values that earlier callers left queued, so only REGKEY is
			// flushed.
			SetRegValueUAC(true, true, "", "", "");
			SetRegValueUAC(false, true, "INFO", "REGKEY", sRegKey);
			if (!SetRegValueUAC(false, true, "", "", ""))
			{
				Interaction.MsgBox("設定内容を保存できませんでした", MsgBoxStyle.Exclamation, "エラー");
			}
			// Clearing after the flush keeps REGKEY from being written again by the next flush.
			SetRegValueUAC(true, true, "", "", "");
		}

		public static void Main(string[] args)
		{
			// args[0] must exist, or this index throws before the registry is read.
			strctMySubject.sSubjectNameEN = args[0];
			ReadRegistry();
			IsUserRegistDone();
			Console.WriteLine(pb_nWebUpdateInfo);
		}
	}
}
