/*
 * Starts another program on behalf of this executable, using a settings file (.ahp) named after
 * this executable's own file name and kept in the same folder; a variant named with the
 * COMPUTERNAME value takes precedence when present. Line one of the settings names the program to
 * run and line two gives an argument template. The template is filled from this process's command
 * line, and %VAR% references are expanded, before the program is started through the shell.
 * Special first arguments show version, help or the resolved settings and then exit instead of
 * launching.
 */
using System;
using System.Windows.Forms;

using System.Diagnostics;
using System.Text.RegularExpressions;

using System.Collections.Generic;

using System.IO;
using System.Text;

namespace myarghelper
{
	static class Program
	{
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>

		[STAThread]
		static void Main(string[] args)
		{
			string myarghelper_version = "2.2016-08-02.1";

			string myexe = Application.ExecutablePath;
			string myexebase = Path.GetFileNameWithoutExtension(myexe);

			string myexepath = Path.GetDirectoryName(myexe);
			// The default settings path is derived from the executable path, e.g. C:\tools\foo.exe
			// gives C:\tools\foo.ahp, so renamed copies each read their own file.
			string ahpfile = myexepath + "\\" + myexebase + ".ahp";

			// args.myarghelperversion
			if (args.Length > 0 && args[0] == "/myarghelperversion")
			{
				string aname = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
				MessageBox.Show(myexebase + ".exe is a copy of\n\n" + aname + ".exe " + myarghelper_version);
				Application.Exit();
				Environment.Exit(0);
			}
			if (args.Length > 0 && args[0] == "//help")
			{
				string myexehelpfile = myexepath + "\\" + myexebase + ".exe.txt";
				if (File.Exists(myexehelpfile))
				{
					MessageBox.Show(myexebase + ".exe.txt is shown by the start command.");
					Process.Start(myexehelpfile);
				}
				else
				{
					MessageBox.Show(myexehelpfile + " does not exist.");
				}
				Application.Exit();
				Environment.Exit(0);
			}


			// COMPUTERNAME Check!!!
			string COMPUTERNAME = Environment.GetEnvironmentVariable("COMPUTERNAME");
			// For a machine named PC1 this looks for fooForPC1.ahp and uses it instead of foo.ahp
			// when it exists.
			string ahpfileForComputer = myexepath + "\\" + myexebase + "For"+COMPUTERNAME+".ahp";
			if (File.Exists(ahpfileForComputer)) { ahpfile = ahpfileForComputer; }

			if (!File.Exists(ahpfile))
			{
				MessageBox.Show(myexebase + ".exe の設定ファイル（拡張子 .ahp）が\n\n"
					+myexepath + "\n\nに在りません。\n\n"
					+ myexebase + ".exe は myarghelper.exe から作成されました。"
					, myexebase + ".exe " + myarghelper_version);
				Application.Exit();
				Environment.Exit(0);
			}
			// Lines starting with # are already removed, so index 0 is the program and index 1 the
			// optional argument template.
			string[] ahplines = ReadValidLines(ahpfile);
			if (ahplines.Length < 1)
			{
				MessageBox.Show("ahpfile " + ahpfile + " is empty."
					, myexebase + ".exe " + myarghelper_version);
				Application.Exit();
				Environment.Exit(0);
			}

			string arguments = "";
			// Environment.CommandLine keeps the caller's original quoting, unlike args; this
			// strips a quoted program path plus following spaces, e.g. "C:\a b\foo.exe"  x "y z"
			// leaves x "y z" unchanged.
			Regex reg = new Regex("^\\\"[^\\\"]+\\\"[ ]*(?<line>.*)$");
			string cmdline = Environment.CommandLine;
			Match mat = reg.Match(cmdline);
			if (mat.Success)
			{
				// \\"Name\\"はスキップして、argsが拾えないものにもargsを与える。
				arguments = mat.Groups["line"].Value;
			}
			else
			{
				// Fallback for an unquoted program path; it needs a space after the path, so a
				// bare command line leaves arguments empty.
				Regex substr = new Regex("^[^ ][^ ]*[ ]+(?<line>.*)$");
				Match matd = substr.Match(cmdline);
				if (matd.Success)
				{
					arguments = matd.Groups["line"].Value;
				}
			}

			//---<?path><?CurDir>args変更check---start
			string currentdir = Directory.GetCurrentDirectory();

			// Only a leading .\ on the whole tail is rewritten, e.g. .\f.txt with current
			// directory C:\w becomes C:\w\f.txt; the dot is dropped and the backslash kept.
			if (Regex.IsMatch(arguments, "^\\.\\\\"))
			{
				arguments = Regex.Replace(arguments, "^\\.(.*)$", currentdir + "$1");
			}
			else if (Regex.IsMatch(arguments, "^\\\"\\.\\\\"))
			{
				arguments = Regex.Replace(arguments, "^\\\"\\.(.*)$", "\"" + currentdir + "$1");
			}
			//---<?path><?CurDir>end--

			string exefilename = ahplines[0];

			// Each pass replaces one %NAME% occurrence everywhere until none remain; an undefined
			// variable shows an error and ends the process.
			Regex reg_envvar = new Regex("%(?<var>[^%]+)%");
			bool go = true;
			while (go)
			{
				Match matb = reg_envvar.Match(exefilename);
				if (matb.Success)
				{
					string envvarname = matb.Result("${var}");
					string env = Environment.GetEnvironmentVariable(envvarname);
					if (env == null)
					{
						MessageBox.Show(
								"ahpfile " + ahpfile + "\n\n"
								+ "\nEnvironmental variable " + envvarname + " is not defined."
							, myexebase
							, System.Windows.Forms.MessageBoxButtons.OK
							, System.Windows.Forms.MessageBoxIcon.Error
						);
						Application.Exit();
						Environment.Exit(0);
					}
					exefilename = exefilename.Replace("%" + envvarname + "%", env);
				}
				else
				{
					go = false;
				}
			}
			// A leading .\ in the program path is resolved against this executable's folder, not
			// the current directory.
			exefilename = Regex.Replace(exefilename, "^\\.\\\\", myexepath + "\\");
			exefilename = Regex.Replace(exefilename, "\\\\", "\\");

			// Keeps the raw template line for the /myarghelperinfo display, before any
			// substitution.
			string args2 = "";
			if (ahplines.Length > 1)
			{
				args2 = ahplines[1];
			}
			string runargs = "";
			bool optionadd_arguments = true;
			if (ahplines.Length > 1 && ahplines[1].Length > 0)
			{
				runargs = ahplines[1];

				// -norepenv_ に対応 2012.08.14 ContactMaker1_0/1.0.7.0
				if (Regex.IsMatch(runargs, "^-norepenv"))
				{
					optionadd_arguments = false;
					runargs = Regex.Replace(runargs, "^-norepenv[ ]*(.*)$", "$1");
				}

				runargs = Regex.Replace(runargs, "^\\.\\\\", myexepath + "\\");
				// Collapses each doubled backslash into a single one.
				runargs = Regex.Replace(runargs, "\\\\\\\\", "\\");

				// Three modes: $(Arguments) takes the raw tail verbatim; $(Argument1) to
				// $(Argument3) take parsed arguments one by one; otherwise the tail is appended
				// after the template.
				if (Regex.IsMatch(runargs, "\\$\\(Arguments\\)"))
				{
					runargs = runargs.Replace("$(Arguments)", arguments);
				}
				else if (Regex.IsMatch(runargs, "\\$\\(Argument1\\)"))
				{
					// Element 0 is this program, so user arguments start at 1; only the first one
					// gets .\ expansion.
					string[] vargs = Environment.GetCommandLineArgs();
					int vnum = vargs.Length;
					if (vnum > 1)
					{
						if (Regex.IsMatch(vargs[1], "^\\.\\\\"))
						{
							vargs[1] = Regex.Replace(vargs[1], "^\\.(.*)$", currentdir + "$1");
						}
					}

					// i1 is the next unused argument: template "-a $(Argument1) -b $(Argument2)"
					// with x y z yields "-a x -b y", then z is appended, giving "-a x -b y z".
					int i1 = 1;
					if (vnum > i1)
					{
						runargs = runargs.Replace("$(Argument1)", vargs[i1]);
						i1++;
					}

					// $(Argument2) is filled only when $(Argument1) is present, and $(Argument3)
					// only when $(Argument2) is also present.
					if (Regex.IsMatch(runargs, "\\$\\(Argument2\\)"))
					{
						if (vnum > i1)
						{
							runargs = runargs.Replace("$(Argument2)", vargs[i1]);
							i1++;
						}

						if (Regex.IsMatch(runargs, "\\$\\(Argument3\\)"))
						{
							if (vnum > i1)
							{
								runargs = runargs.Replace("$(Argument3)", vargs[i1]);
								i1++;
							}
						}
					}
					if (vnum > i1)
					{
						for (int i = i1; i < vnum; i++)
						{
							// Leftover arguments containing spaces are re-quoted, because
							// GetCommandLineArgs has already removed their quotes.
							if (vargs[i].Contains(" "))
							{
								runargs = runargs + " \"" + vargs[i] + '\"';
							}
							else
							{
								runargs = runargs + " " + vargs[i];
							}
						}
					}
				}
				else
				{
					if (arguments.Length > 0)
					{
						runargs = runargs + " " + arguments;
					}
				}
			}
			else
			{
				runargs = arguments;
			}
			// Any placeholder still left, e.g. too few arguments, $(Argument2) without
			// $(Argument1), or an unknown name, is reported as a settings error.
			if (Regex.IsMatch(runargs, "\\$\\(Argument.*\\)"))
			{
				MessageBox.Show(myexebase + ".exe の設定ファイル " + Path.GetFileName(ahpfile) + " の記述に誤りがあります。\n\nvlines[1]: " + ahplines[1] + "\narguments: " + arguments
					, myexebase + ".exe " + myarghelper_version);
				Application.Exit();
				Environment.Exit(0);
			}

			// Checked after resolution, so the dialog shows the expanded program path next to the
			// raw template.
			if (args.Length > 0 && args[0] == "/myarghelperinfo")
			{
				string message = "\r\nahpfile:  {0}\r\n\r\n実行プログラム名:  {1}\r\n実プログラム引数:  {2}\r\n";

				string aname = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
				MessageBox.Show(myexebase + ".exe is a copy of\n\n"
					+ aname + ".exe " + myarghelper_version + "\n\n"
					+ String.Format(message, ahpfile, exefilename, args2)
					, myexebase + ".exe");
				Application.Exit();
				Environment.Exit(0);
			}

			// Option: "-norepenv" 追加
			go = true;
			// Expansion runs after placeholder filling, so %VAR% text inside user arguments is
			// expanded as well.
			if (optionadd_arguments)
			{
				while (go)
				{
					Match matc = reg_envvar.Match(runargs);
					if (matc.Success)
					{
						string envvarname = matc.Result("${var}");
						string env = Environment.GetEnvironmentVariable(envvarname);
						if (env == null)
						{
							MessageBox.Show(
								 "ahpfile " + ahpfile + "\n\n"
								 + "\nEnvironmental variable " + envvarname + " is not defined."
								 + "\n\n\nこのメッセージは、" + myexebase + " の素となった myarghelper.exe が生成しました。"
								 + "\n\nmyarghelper.exe.txt をご覧ください。"
								 + "\n\n.ahp ファイルの中で -norepenv を指定すると問題が解決する可能性があります。"
								, myexebase
								, MessageBoxButtons.OK
								, MessageBoxIcon.Error
							);
							Application.Exit();
							Environment.Exit(0);
						}
						runargs = runargs.Replace("%" + envvarname + "%", env);
					}
					else
					{
						go = false;
					}
				}
			}

			string exefilenameToLower = exefilename.ToLower();
			// For start or start.exe the whole argument string is handed to the shell as the thing
			// to open, with no existence check.
			if (exefilenameToLower == "start" || exefilenameToLower == "start.exe")
			{
				Process.Start(runargs);
			}
			else
			{
				if (!File.Exists(exefilename))
				{
					MessageBox.Show("ahpfile " + ahpfile + "\n\n\n" + exefilename + " dofes not exist."
							, myexebase
						, MessageBoxButtons.OK
						, MessageBoxIcon.Error
					);
					Application.Exit();
					Environment.Exit(0);
				}

				// The launcher does not wait for the started program; Main returns once it has
				// started.
				Process process = new Process();
				process.StartInfo.FileName = exefilename;
				process.StartInfo.Arguments = runargs;
				process.StartInfo.UseShellExecute = true;
				process.StartInfo.RedirectStandardOutput = false;
				process.StartInfo.CreateNoWindow = false;
				process.Start();
			}
		}

		//=================================================================
		private static string[] ReadValidLines(
			string filename
		)
		{
			// Reads the file as Shift-JIS; only lines beginning with # are dropped, so empty lines
			// are kept and still count as line one or two.
			string[] readlines = File.ReadAllLines(filename, Encoding.GetEncoding("shift_jis"));

			List<string> outlines = new List<string>();

			for (int i = 0; i < readlines.Length; i++)
			{
				if (readlines[i].Length > 0 && readlines[i].Substring(0, 1) == "#")
				{
				}
				else
					outlines.Add(readlines[i]);
			}
			string[] stringArray = new String[outlines.Count];
			outlines.CopyTo(stringArray, 0);
			return stringArray;
		}
		//===================================================

		static private string cutshort(string path, int maxlen)
		{
			// Removes directory levels and inserts \...\ until the path fits or the directory ends
			// in a backslash, e.g. C:\aa\bb\cc\f.txt with maxlen 16 becomes C:\aa\...\f.txt.
			string retstr = path;
			string tmpdir = Path.GetDirectoryName(retstr);
			string filename = Path.GetFileName(path);
			Regex regbackslash = new Regex(".*\\\\$");
			Match bnmat = regbackslash.Match(tmpdir);
			while (retstr.Length > maxlen && !(bnmat.Success))
			{
				tmpdir = Path.GetDirectoryName(tmpdir);
				retstr = tmpdir + "\\...\\" + filename;
				bnmat = regbackslash.Match(tmpdir);
			}
			return retstr;
		}

	}
}
