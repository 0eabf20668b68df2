using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

// Finds the coding-assistant sessions that wait for the user, and the windows they run in.

internal static class ClaudeApprovalNotice {
	/// <summary>
	/// One session that waits for the user. Pid, Birth and Session together tell it apart from a
	/// later session that reuses the pid.
	/// </summary>
	internal sealed class Request {
		public int Pid;
		public string Birth, Session, Title, WaitingFor, Folder;

		public override string ToString() {
			return Title + "（" + WaitingFor + "） " + Folder;
		}
	}

	/// <summary>
	/// A top-level window that hosts a session: its terminal or editor.
	/// </summary>
	internal sealed class Host {
		public IntPtr Handle;
		public string Title;
	}

	/// <summary>
	/// The fields read from a session record; all others are ignored.
	/// </summary>
	[DataContract]
	private sealed class Record {
		[DataMember(Name = "pid")] public int Pid { get; set; }
		[DataMember(Name = "sessionId")] public string SessionId { get; set; }
		[DataMember(Name = "cwd")] public string Cwd { get; set; }
		[DataMember(Name = "name")] public string Name { get; set; }
		[DataMember(Name = "procStart")] public string ProcStart { get; set; }
		[DataMember(Name = "procStartFt")] public string ProcStartFt { get; set; }
		[DataMember(Name = "status")] public string Status { get; set; }
		[DataMember(Name = "waitingFor")] public string WaitingFor { get; set; }
	}

	private static readonly DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Record));

	/// <summary>
	/// The waiting sessions recorded in the folder, one file "&lt;pid&gt;.json" per session. Never
	/// throws: a missing folder gives none, and a file caught half written is skipped. With
	/// requireProcess, a record whose process has gone is left out.
	/// </summary>
	public static Request[] ReadProjects(string sessions, bool requireProcess) {
		var result = new List<Request>();
		string[] files;
		try {
			files = Directory.GetFiles(sessions);
		} catch (IOException) {
			return result.ToArray();
		} catch (UnauthorizedAccessException) {
			return result.ToArray();
		}
		foreach (string file in files) {
			// 数字だけの名前の記録ファイルだけを読む。
			if (!Regex.IsMatch(Path.GetFileName(file), @"^[0-9]+\.json$")) continue;
			Record record;
			try {
				using (var stream = File.OpenRead(file)) record = (Record)serializer.ReadObject(stream);
			} catch (IOException) {
				continue;
			} catch (UnauthorizedAccessException) {
				continue;
			} catch (SerializationException) {
				continue;
			}
			if (record == null || record.Status != "waiting") continue;
			if (requireProcess && !IsRunning(record.Pid)) continue;
			string folder = record.Cwd ?? "";
			result.Add(new Request {
				Pid = record.Pid, Session = record.SessionId,
				Birth = record.ProcStartFt ?? record.ProcStart,
				// 名前がなければ、作業フォルダの最後の名前で呼ぶ。
				Title = string.IsNullOrEmpty(record.Name)
					? Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
					: record.Name,
				WaitingFor = record.WaitingFor, Folder = folder
			});
		}
		return result.ToArray();
	}

	private static bool IsRunning(int pid) {
		try {
			using (Process.GetProcessById(pid)) return true;
		} catch (ArgumentException) {
			return false;
		}
	}

	/// <summary>
	/// The visible, titled top-level windows of the nearest process, from the session's own up
	/// through its parents, that has any. Empty when the process is gone or none is found.
	/// </summary>
	public static List<Host> FindHosts(Request request) {
		var hosts = new List<Host>();
		int owner = request.Pid;
		// 親プロセスをたどり、最初にウィンドウを持つもの（端末やエディタ）を探す。
		// The bound stops a loop through reused pids.
		for (int depth = 0; owner > 0 && hosts.Count == 0 && depth < 32; depth++) {
			EnumWindows(delegate(IntPtr window, IntPtr unused) {
				int windowPid;
				GetWindowThreadProcessId(window, out windowPid);
				if (windowPid != owner || !IsWindowVisible(window)) return true;
				var text = new StringBuilder(256);
				GetWindowText(window, text, text.Capacity);
				if (text.Length > 0) hosts.Add(new Host { Handle = window, Title = text.ToString() });
				return true;
			}, IntPtr.Zero);
			if (hosts.Count == 0) owner = ParentOf(owner);
		}
		return hosts;
	}

	/// <summary>
	/// The parent's pid, or 0 when the process is gone or can't be read.
	/// </summary>
	private static int ParentOf(int pid) {
		try {
			using (var process = Process.GetProcessById(pid)) {
				// PROCESS_BASIC_INFORMATION is six pointer-sized fields; the last is the parent's pid.
				var info = new IntPtr[6];
				int returned;
				if (NtQueryInformationProcess(process.Handle, 0, info, IntPtr.Size * info.Length, out returned) != 0) return 0;
				return info[5].ToInt32();
			}
		} catch (ArgumentException) {
			return 0;
		} catch (InvalidOperationException) {
			return 0;
		} catch (System.ComponentModel.Win32Exception) {
			return 0;
		}
	}

	/// <summary>
	/// Restores the host window when minimised and brings it to the front. Null when done, else a
	/// short message for the user.
	/// </summary>
	public static string OpenRequest(Host host, Request request) {
		if (!IsWindow(host.Handle)) return "「" + request.Title + "」のウィンドウはもうありません";
		if (IsIconic(host.Handle)) ShowWindow(host.Handle, 9);  // SW_RESTORE
		if (!SetForegroundWindow(host.Handle)) return "「" + request.Title + "」のウィンドウを前面に出せませんでした";
		return null;
	}

	private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

	[DllImport("user32.dll")]
	private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
	[DllImport("user32.dll")]
	private static extern int GetWindowThreadProcessId(IntPtr window, out int processId);
	[DllImport("user32.dll")]
	private static extern bool IsWindowVisible(IntPtr window);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern int GetWindowText(IntPtr window, StringBuilder text, int maxCount);
	[DllImport("user32.dll")]
	private static extern bool IsWindow(IntPtr window);
	[DllImport("user32.dll")]
	private static extern bool IsIconic(IntPtr window);
	[DllImport("user32.dll")]
	private static extern bool ShowWindow(IntPtr window, int command);
	[DllImport("user32.dll")]
	private static extern bool SetForegroundWindow(IntPtr window);
	[DllImport("ntdll.dll")]
	private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, IntPtr[] info, int size, out int returned);
}
