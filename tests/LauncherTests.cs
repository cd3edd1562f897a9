// Runs the built myarghelper.exe as its users do: copied as app/tool.exe beside tool.ahp, under mono with
// MONO_IOMAP=all, from the folder above app. The program it starts is the script app/prog, which writes each
// argument it receives on its own line to app/prog.out. Message boxes are read as ../shared/host-notes.md says.
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests : IDisposable
{
	const string Version = "2.2016-08-02.1";
	static readonly string ExeDir = typeof(LauncherTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
		.Single(a => a.Key == "ExeDir").Value!;
	readonly string dir = Directory.CreateTempSubdirectory("myarghelper").FullName;
	readonly string app, tool, got;
	readonly Dictionary<string, string> env = new() { ["MONO_IOMAP"] = "all" };

	public LauncherTests()
	{
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		app = Directory.CreateDirectory(Path.Combine(dir, "app")).FullName;
		tool = Path.Combine(app, "tool.exe");
		got = Path.Combine(app, "prog.out");
		File.Copy(Path.Combine(ExeDir, "myarghelper.exe"), tool);
		File.WriteAllText(Path.Combine(app, "prog"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.out\"\n");
		Exec("chmod", "+x", Path.Combine(app, "prog"));
	}

	public void Dispose() => Directory.Delete(dir, true);

	void Ahp(string text, string name = "tool.ahp") =>
		File.WriteAllText(Path.Combine(app, name), text, Encoding.GetEncoding("shift_jis"));

	Process Start(string exe, string[] args)
	{
		var psi = new ProcessStartInfo("mono", [exe, .. args]) { WorkingDirectory = dir };
		foreach (var (name, value) in env) psi.Environment[name] = value;
		return Process.Start(psi)!;
	}

	static string Exec(string file, params string[] args)
	{
		using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
		string output = p.StandardOutput.ReadToEnd();
		p.WaitForExit();
		return output;
	}

	// Runs tool.exe and returns the lines that prog received.
	string[] Launch(params string[] args)
	{
		using (var p = Start(tool, args)) Assert.True(p.WaitForExit(20000));
		for (int i = 0; i < 100 && !File.Exists(got); i++) Thread.Sleep(100);
		return File.ReadAllLines(got);
	}

	// Runs exe, copies the text of the message box titled title, closes the box and returns the text.
	string Box(string title, string exe, params string[] args)
	{
		using var p = Start(exe, args);
		string[] ids = [];
		// The root window has no name either, and is listed first.
		for (int i = 0; i < 200 && ids.Length < (title == "" ? 2 : 1); i++, Thread.Sleep(100))
			ids = Exec("xdotool", "search", "--maxdepth", "1", "--onlyvisible", "--name", "^" + title + "$")
				.Split('\n', StringSplitOptions.RemoveEmptyEntries);
		Exec("xdotool", "windowfocus", "--sync", ids.Last());
		string text = "";
		for (int i = 0; i < 50 && text == ""; i++, Thread.Sleep(100))
		{
			Exec("xdotool", "key", "ctrl+c");
			text = Exec("xclip", "-o", "-selection", "clipboard");
		}
		Exec("xdotool", "key", "Return");
		Assert.True(p.WaitForExit(20000));
		return text.ReplaceLineEndings("\n");
	}

	[Theory]
	[InlineData(".\\in", "in")]
	[InlineData(".\\in a", "\\in a")] // holds a space, so the command line quotes it, and Mono keeps a quoted \
	public void PassesArgumentsOnWithEmptySecondLine(string first, string resolved)
	{
		Ahp("# comment\n.\\prog\n# comment\n\n");
		// A leading .\ takes the current folder; Mono's split of the built line drops an unquoted backslash after it.
		Assert.Equal([dir + resolved, "x", "y z"], Launch(first, "x", "y z"));
	}

	[Fact]
	public void ExpandsVariablesAndArgumentsInTemplate()
	{
		env["MAH_DIR"] = app;
		env["MAH_WORD"] = "w";
		Ahp("%MAH_DIR%\\prog\n日本語 %MAH_WORD% $(Arguments)\n");
		Assert.Equal(["日本語", "w", "x", "y z"], Launch("x", "y z"));
	}

	[Fact]
	public void PlacesWholeArgumentsAndAppendsTheRest()
	{
		Ahp(".\\prog\n\"$(Argument1)\" $(Argument3) $(Argument2)\n");
		Assert.Equal(["a b", "d", "c", "e f", "g"], Launch("a b", "c", "d", "e f", "g"));
	}

	[Fact]
	public void NorepenvKeepsVariablesInArguments()
	{
		Ahp(".\\prog\n-norepenv $(Arguments)\n");
		Assert.Equal(["%HOME%"], Launch("%HOME%"));
	}

	[Fact]
	public void PrefersSettingsForThisComputer()
	{
		env["COMPUTERNAME"] = "PC1";
		Ahp(".\\prog\ndefault\n");
		Ahp(".\\prog\npc1\n", "toolForPC1.ahp");
		Assert.Equal(["pc1"], Launch());
	}

	[Fact]
	public void StartRunsTheBuiltLineThroughTheShell()
	{
		Ahp("start\n.\\prog\n");
		Assert.Equal([""], Launch());
	}

	[Fact]
	public void ShowsVersionAndInfo()
	{
		Assert.Contains("tool.exe is a copy of\n\nmyarghelper.exe " + Version, Box("", tool, "/myarghelperversion"));
		Ahp(".\\prog\n$(Arguments) x\n");
		string info = Box("tool.exe", tool, "/myarghelperinfo");
		Assert.Contains($"ahpfile:  {app}\\tool.ahp\n", info);
		Assert.Contains($"実行プログラム名:  {app}\\prog\n実プログラム引数:  $(Arguments) x\n", info);
		Assert.False(File.Exists(got));
	}

	[Fact]
	public void ShowsHelp()
	{
		Assert.Contains($"{app}\\tool.exe.txt does not exist.", Box("", tool, "//help"));
		Assert.Contains("myarghelper.exe.txt is shown by the start command.",
			Box("", Path.Combine(ExeDir, "myarghelper.exe"), "//help"));
	}

	[Theory]
	[InlineData(null, "tool.exe " + Version, "tool.exe の設定ファイル（拡張子 .ahp）が")]
	[InlineData("# only a comment\n", "tool.exe " + Version, "tool.ahp is empty.")]
	[InlineData("%MAH_UNSET%\\prog\n", "tool", "Environmental variable MAH_UNSET is not defined.")]
	[InlineData(".\\prog\n%MAH_UNSET%\n", "tool", "MAH_UNSET is not defined.\n\n\nこのメッセージは")]
	[InlineData(".\\prog\n$(Argument1) $(Argument2)\n", "tool.exe " + Version, "tool.ahp の記述に誤りがあります。")]
	[InlineData(".\\missing\n", "tool", "missing dofes not exist.")]
	public void ShowsErrorAndStartsNothing(string? ahp, string title, string message)
	{
		if (ahp != null) Ahp(ahp);
		Assert.Contains(message, Box(title, tool, "a"));
		Assert.False(File.Exists(got));
	}
}
