using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game as the start program does, in this process or as a second one.</summary>
static class Run
{
	public static void Near(Vector3 expected, Vector3 actual) =>
		Xunit.Assert.True(Vector3.Distance(expected, actual) < 0.1f, expected + " != " + actual);

	/// <summary>A fresh engine with the game booted into "Main"; returns what it prints.</summary>
	public static StringWriter Boot()
	{
		Host.Reset();
		var output = new StringWriter();
		Host.Out = output;
		global::Program.Boot();
		return output;
	}

	/// <summary>The GUI the host printed last.</summary>
	public static string LastGui() => Host.Out.ToString().Split('\n').Last(l => l.StartsWith("gui:"));

	/// <summary>Runs frames until the condition holds, failing after some real seconds.</summary>
	public static void Until(Func<bool> condition, double seconds = 10)
	{
		var clock = Stopwatch.StartNew();
		while (!condition())
		{
			if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not reached");
			Host.Frame();
			System.Threading.Thread.Sleep(1);
		}
	}

	/// <summary>Boots, hosts a game alone and starts it: the race is on once this returns.</summary>
	public static StringWriter Race(string name = "Alice")
	{
		StringWriter output = Boot();
		Host.Do("wait 0.3", "type 0 " + name, "wait 0.1", "click Host game", "wait 0.1", "click Start game", "wait 8");
		return output;
	}

	/// <summary>The program itself, as a second process in a folder of its own, reading the given lines.</summary>
	public static Peer Program(params string[] lines) => new Peer(lines);
}

/// <summary>A second copy of the program; what it prints is gathered as it comes.</summary>
class Peer : IDisposable
{
	public readonly Process process;
	readonly StringBuilder output = new StringBuilder();
	int seen;

	public Peer(string[] lines)
	{
		var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Game.dll"))
		{
			WorkingDirectory = Directory.CreateTempSubdirectory().FullName,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
		};
		process = Process.Start(start);
		process.OutputDataReceived += (_, e) => { lock (output) output.Append(e.Data).Append('\n'); };
		process.BeginOutputReadLine();
		Say(lines);
	}

	public string Output { get { lock (output) return output.ToString(); } }

	public void Say(params string[] lines)
	{
		foreach (string line in lines) process.StandardInput.WriteLine(line);
		process.StandardInput.Flush();
	}

	/// <summary>Waits, running this process's frames meanwhile, until the program prints the text after what was waited for before; returns it and what follows.</summary>
	public string WaitFor(string text)
	{
		Run.Until(() => Output.IndexOf(text, seen) >= 0, 30);
		string all = Output;
		int at = all.IndexOf(text, seen);
		seen = at + text.Length;
		return all.Substring(at);
	}

	/// <summary>Ends the input and waits until the program has quit.</summary>
	public string Quit()
	{
		process.StandardInput.Close();
		process.WaitForExit();
		return Output;
	}

	public void Dispose()
	{
		if (!process.HasExited) process.Kill();
		process.WaitForExit();
	}
}
