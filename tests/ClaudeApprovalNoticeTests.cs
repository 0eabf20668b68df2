/*
 * Tests of ReadProjects, which turns JSON session records in a folder into requests. The
 * constructor makes a fresh temporary folder for each test and Dispose deletes it. Each test
 * writes records with Write, then checks which records come back and with which fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public sealed class ClaudeApprovalNoticeTests : IDisposable {
	private readonly string sessions = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

	public ClaudeApprovalNoticeTests() {
		Directory.CreateDirectory(sessions);
	}

	public void Dispose() {
		Directory.Delete(sessions, true);
	}

	private void Write(string file, string json) {
		File.WriteAllText(Path.Combine(sessions, file), json);
	}

	/// <summary>
	/// Fields come from the pid: for 4243 the session is "s4243" and the working folder ends in
	/// "api4243". The extra text must start with a comma, since it is inserted after status.
	/// </summary>
	private static string Record(int pid, string status, string extra) {
		return "{\"pid\":" + pid + ",\"sessionId\":\"s" + pid + "\",\"cwd\":\"C:/work/api" + pid
			+ "\",\"startedAt\":1765843200000,\"kind\":\"interactive\",\"status\":\"" + status + "\"" + extra + "}";
	}

	[Fact]
	public void WaitingRecordsBecomeRequests() {
		Write("4242.json", Record(4242, "waiting", ",\"name\":\"api\",\"procStartFt\":\"134101234567890123\",\"waitingFor\":\"permission prompt\""));
		Write("4243.json", Record(4243, "waiting", ",\"procStart\":\"Mon Dec 15 09:00:00 2026\",\"waitingFor\":\"dialog open\""));
		Write("4244.json", Record(4244, "busy", ""));
		Write("4245.json", Record(4245, "idle", ""));

		var requests = ClaudeApprovalNotice.ReadProjects(sessions, false);
		// The order ReadProjects returns is not relied on, so the requests are sorted by pid
		// before indexing.
		Array.Sort(requests, (a, b) => a.Pid.CompareTo(b.Pid));

		// Only the two "waiting" records come back; the busy and idle ones are dropped.
		Assert.Equal(2, requests.Length);
		Assert.Equal(4242, requests[0].Pid);
		Assert.Equal("s4242", requests[0].Session);
		// Birth comes from procStartFt when the record has it, and from procStart otherwise.
		Assert.Equal("134101234567890123", requests[0].Birth);
		Assert.Equal("api", requests[0].Title);
		Assert.Equal("Mon Dec 15 09:00:00 2026", requests[1].Birth);
		// 名前のない記録は、作業フォルダの最後の名前になる。
		Assert.Equal("api4243", requests[1].Title);
	}

	[Fact]
	public void UnreadableRecordsAndFoldersGiveNothing() {
		// A missing folder gives an empty result rather than an exception.
		Assert.Empty(ClaudeApprovalNotice.ReadProjects(Path.Combine(sessions, "missing"), true));
		// Cutting the record to 40 characters leaves incomplete JSON.
		Write("4242.json", Record(4242, "waiting", "").Substring(0, 40));
		// These two records are complete, but their file names are not a pid followed by ".json",
		// so neither is read.
		Write("notes.json", Record(4243, "waiting", ""));
		Write("4244.json.tmp", Record(4244, "waiting", ""));
		Assert.Empty(ClaudeApprovalNotice.ReadProjects(sessions, false));
	}

	[Fact]
	public void RecordsOfEndedProcessesAreLeftOutOnlyWhenChecked() {
		int own = Process.GetCurrentProcess().Id;
		// The process is waited on until it exits, so its pid names an ended process.
		Process ended = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true });
		ended.WaitForExit();
		Write(own + ".json", Record(own, "waiting", ""));
		Write(ended.Id + ".json", Record(ended.Id, "waiting", ""));

		var checkedRequests = ClaudeApprovalNotice.ReadProjects(sessions, true);
		Assert.Equal(own, Assert.Single(checkedRequests).Pid);
		Assert.Equal(2, ClaudeApprovalNotice.ReadProjects(sessions, false).Length);
	}
}
