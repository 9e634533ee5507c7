/*
 * Records startup timing as cumulative named marks, all read from one stopwatch started when the
 * object is built, plus sub-durations that callers report under a parent mark name. One lock
 * guards both lists, and the getters return copies. FinishAsync stops further recording and logs a
 * one-line summary built by Format. If the last mark is over 30 seconds, it also sends that
 * summary through the current crash reporter and queues it if the send fails.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.Services.Diagnostics;

public sealed class StartupTimer
{
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    private readonly List<(string Name, double Seconds)> _marks = [];
    private readonly List<(string ParentName, string Name, double Seconds)> _subMarks = [];
    private readonly object _gate = new();
	private const double SlowThresholdSeconds = 30d;
	/// <summary>
	/// The flag is volatile so Mark and MarkSub can check it without taking the lock.
	/// </summary>
	private volatile bool _finished;
	public IReadOnlyList<(string Name, double Seconds)> Marks
	{
		get
		{
			lock (_gate)
			{
				return [.. _marks];
			}
		}
	}
	public IReadOnlyList<(string ParentName, string Name, double Seconds)> SubMarks
	{
		get
		{
			lock (_gate)
			{
				return [.. _subMarks];
			}
		}
	}
	/// <summary>
	/// Stores the seconds elapsed since construction, not the time since the previous mark; Format
	/// works out the differences.
	/// </summary>
	public void Mark(string evre)
	{
		if (_finished)
		{
			return;
		}
		lock (_gate)
		{
			_marks.Add((evre, _sw.Elapsed.TotalSeconds));
		}
	}
	/// <summary>
	/// The caller measures the duration itself; entries that share a parent and a name are summed
	/// when formatted.
	/// </summary>
	public void MarkSub(string ebeveynEvre, string evre, double saniye)
	{
		if (_finished)
		{
			return;
		}
		lock (_gate)
		{
			_subMarks.Add((ebeveynEvre, evre, saniye));
		}
	}
	public static string Format(IReadOnlyList<(string Name, double Seconds)> marks, string version)
	{
		return StartupTimer.Format(marks, Array.Empty<(string, string, double)>(), version);
	}
	public static string Format(IReadOnlyList<(string Name, double Seconds)> marks, IReadOnlyList<(string ParentName, string Name, double Seconds)> subMarks, string version)
	{
		double seconds;
		if (marks.Count != 0)
		{
			// The total is the last mark's cumulative time, or 0 when there are no marks.
			seconds = marks[marks.Count - 1].Seconds;
		}
		else
		{
			seconds = 0d;
		}
		StringBuilder stringBuilder = new StringBuilder(tm.adg.MZ()).Append(seconds.ToString(tm.adg.Mz(), CultureInfo.InvariantCulture));
		stringBuilder.Append(tm.adg.mA());
		// Each mark prints the gap from the previous one: marks A at 1.0 and B at 2.5 print A as
		// 1.0 and B as 1.5.
		double previous = 0d;
		foreach (var (name, markSeconds) in marks)
		{
			stringBuilder.Append(' ').Append(name).Append('=')
				.Append((markSeconds - previous).ToString(tm.adg.Mz(), CultureInfo.InvariantCulture));
			previous = markSeconds;
			AppendSubMarks(stringBuilder, name, subMarks);
		}
		stringBuilder.Append(tm.adg.ma()).Append(version).Append(')');
		return stringBuilder.ToString();
	}
	private static void AppendSubMarks(StringBuilder builder, string parentName, IReadOnlyList<(string ParentName, string Name, double Seconds)> subMarks)
	{
		List<(string Name, double Seconds)> list = new List<(string, double)>();
		foreach (var (subParent, subName, seconds) in subMarks)
		{
			if (subParent == parentName)
			{
				// A linear search keeps names in first-seen order: (P,x,0.2), (P,y,0.1) and
				// (P,x,0.3) print as [x=0.5 y=0.1].
				int index = list.FindIndex(m => m.Name == subName);
				if (index >= 0)
				{
					list[index] = (Name: list[index].Name, Seconds: list[index].Seconds + seconds);
				}
				else
				{
					list.Add((subName, seconds));
				}
			}
		}
		if (list.Count == 0)
		{
			return;
		}
		builder.Append('[');
		for (int i = 0; i < list.Count; i++)
		{
			if (i > 0)
			{
				builder.Append(' ');
			}
			builder.Append(list[i].Name).Append('=').Append(list[i].Seconds.ToString(tm.adg.Mz(), CultureInfo.InvariantCulture));
		}
		builder.Append(']');
	}
	/// <summary>
	/// The threshold is strictly greater than 30 seconds, and an empty list is never slow.
	/// </summary>
	public static bool IsSlow(IReadOnlyList<(string Name, double Seconds)> marks)
	{
		if (marks.Count == 0)
		{
			return false;
		}
		return marks[marks.Count - 1].Seconds > SlowThresholdSeconds;
	}
	public async Task FinishAsync()
	{
		// The flag is set first so marks arriving during finishing are dropped and the logged
		// summary is final.
		_finished = true;
		string summary;
		try
		{
			summary = StartupTimer.Format(Marks, SubMarks, UpdateService.CurrentVersion);
			CrashReporter.LogInfo(summary);
		}
		catch
		{
			// If building or logging the summary fails, no slow-start report is sent either.
			return;
		}
		try
		{
			if (!StartupTimer.IsSlow(Marks))
			{
				return;
			}
			CrashReporter? current = CrashReporter.Current;
			if (current == null)
			{
				return;
			}
			string payload = CrashReporter.BuildPayloadJson(UpdateService.CurrentVersion, CrashReporter.MachineHash(Environment.MachineName, Environment.UserName), CrashReporter.CurrentWorkMode(), tm.adg.TP(), summary, null, DateTime.Now);
			if (!await current.TrySendAsync(payload).ConfigureAwait(continueOnCapturedContext: false))
			{
				// A failed send falls back to the reporter's queue, and any exception is swallowed
				// so finishing never throws.
				current.Enqueue(payload);
			}
		}
		catch
		{
		}
	}
}
