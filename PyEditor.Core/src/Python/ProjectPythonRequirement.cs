/*
 * Works out which Python versions a project accepts, from the `requires-python` value in
 * pyproject.toml and the first entry of .python-version, and checks version strings against both.
 * Installed interpreters are probed in order, and the first whose reported version passes
 * `Matches` is chosen. If none passes, a message lists every version that was checked.
 * `TerminalActivation` builds the shell command lines that open a terminal in the project's .venv
 * and show a notice naming its Python version.
 */
using System.Globalization; using System.Text.RegularExpressions; using PyEditor.Core.Projects; using PyEditor.Core.Processes; using PyEditor.Core.Localization;
namespace PyEditor.Core.Python;
public sealed record ProjectPythonRequirement(string? Specifier,string? Pin){
 public bool HasDeclarations => !string.IsNullOrWhiteSpace(Specifier)||!string.IsNullOrWhiteSpace(Pin);
 public string Description => string.Join(" and ",new[]{string.IsNullOrWhiteSpace(Specifier)?null:"requires-python "+Specifier,string.IsNullOrWhiteSpace(Pin)?null:".python-version "+Pin}.OfType<string>());
 public static ProjectPythonRequirement Read(string root){string py=Path.Combine(root,"pyproject.toml"),pin=Path.Combine(root,".python-version");
   // Only the first line that is not blank after stripping `#` comments is used, and it is dropped
   // unless it is purely dotted digits, so "3.12" is kept while "pypy3.10" becomes no pin.
   string? value=File.Exists(pin)?File.ReadLines(pin).Select(l=>l.Split('#',2)[0].Trim()).FirstOrDefault(l=>l.Length>0):null;if(Release(value)==null)value=null;
   return new(File.Exists(py)?ProjectDiscovery.RequiresPython(File.ReadAllText(py)):null,value);}
 /// <summary>
 /// Parses a release such as "3.11.4" into [3,11,4]. Suffixes, signs or components too large for
 /// int give null.
 /// </summary>
 static int[]? Release(string? text){if(text==null||!Regex.IsMatch(text,@"\A\d+(?:\.\d+)*\z"))return null;var parts=new List<int>();foreach(string p in text.Split('.')){if(!int.TryParse(p,NumberStyles.None,CultureInfo.InvariantCulture,out int n))return null;parts.Add(n);}return parts.ToArray();}
 /// <summary>
 /// Missing candidate components count as zero, so [3,11,4] has prefix [3,11], and [3] has prefix
 /// [3,0].
 /// </summary>
 static bool Prefix(IReadOnlyList<int> candidate,IReadOnlyList<int> prefix)=>prefix.Select((value,index)=>(index<candidate.Count?candidate[index]:0)==value).All(match=>match);
 /// <summary>
 /// Shorter lists are padded with zeros, so 3.11 compares equal to 3.11.0.
 /// </summary>
 static int Compare(IReadOnlyList<int> a,IReadOnlyList<int> b){for(int i=0;i<Math.Max(a.Count,b.Count);i++){int c=(i<a.Count?a[i]:0).CompareTo(i<b.Count?b[i]:0);if(c!=0)return c;}return 0;}
 public bool Matches(string version){
  var actual=Release(version);if(actual==null)return false;
  if(!string.IsNullOrWhiteSpace(Pin)){var pin=Release(Pin);if(pin==null||!Prefix(actual,pin))return false;}
  if(string.IsNullOrWhiteSpace(Specifier))return true;
  // Every comma-separated clause must hold. A clause that fails to parse rejects every version.
  foreach(string part in Specifier!.Split(',')){var m=Regex.Match(part.Trim(),@"\A(==|!=|<=|>=|~=|<|>)\s*(\d+(?:\.\d+)*)(\.\*)?\z");var v=m.Success?Release(m.Groups[2].Value):null;if(v==null)return false;string op=m.Groups[1].Value;int comparison=Compare(actual,v);
   // A wildcard only works with `==` or `!=`: `==3.11.*` passes when 3.11 is a prefix and
   // `!=3.11.*` passes when it is not. Any other operator with `.*` fails.
   if(m.Groups[3].Success){bool prefix=Prefix(actual,v);if((op=="=="||op=="!=")&&!(op=="=="?!prefix:prefix))continue;return false;}
   // `~=3.11.2` means at least 3.11.2 and below 3.12, where 3.12 comes from dropping the last part
   // and incrementing. A single-component operand, or an increment that would overflow, fails
   // instead.
   if(op=="~="){if(v.Length<2)return false;var next=v.Take(v.Length-1).ToArray();if(next[^1]==int.MaxValue)return false;next[^1]++;if(comparison<0||Compare(actual,next)>=0)return false;}
   else if(op switch{"=="=>comparison!=0,"!="=>comparison==0,"<"=>comparison>=0,"<="=>comparison>0,">"=>comparison<=0,">="=>comparison<0,_=>true})return false;}
  return true;}
 /// <summary>
 /// The first match in enumeration order wins.
 /// </summary>
 public PythonCandidate? Select(IEnumerable<PythonCandidate> candidates)=>candidates.FirstOrDefault(c=>Matches(c.Version));
 public string ExistingMismatch(string version)=>$"Existing project .venv uses Python {version} and does not satisfy {Description}. The .venv is preserved. Select a compatible Custom Python in Project Settings, or explicitly move the existing .venv aside and prepare a new environment.";
 public string NoMatch(IEnumerable<PythonCandidate> candidates)=>AppText.F($"No installed Python satisfies {Description}. Checked versions: {string.Join(", ",candidates.Select(c=>c.Version).DefaultIfEmpty("none"))}. Install a compatible Python, or select a compatible Custom Python in Project Settings. An existing .venv is preserved; recreate it explicitly if its version is incompatible.",null);
 /// <summary>
 /// Runs the interpreter in isolated mode with a five-second timeout. Failed runs, empty output and
 /// start or I/O errors give null, while cancellation is not caught.
 /// </summary>
 public static async Task<string?> ProbeVersionAsync(string python,CancellationToken token=default){try{var r=await ProcessRunner.RunAsync(new ProcessCommand(python,["-I","-c","import platform;print(platform.python_version())"]),TimeSpan.FromSeconds(5),cancellationToken:token);return r.Succeeded&&r.StandardOutput.Trim().Length>0?r.StandardOutput.Trim():null;}catch(Exception e)when(e is System.ComponentModel.Win32Exception||e is IOException){return null;}}
 /// <summary>
 /// Paths are probed one at a time and probing stops at the first match, so later interpreters are
 /// never started. Unreadable interpreters are left out of the checked list.
 /// </summary>
 public async Task<PythonSelection> SelectInstalledAsync(IEnumerable<string> paths,CancellationToken token=default){var checkedVersions=new List<PythonCandidate>();foreach(string path in paths.Distinct(ProjectPaths.PathComparer)){string? version=await ProbeVersionAsync(path,token);if(version==null)continue;var candidate=new PythonCandidate(path,version);checkedVersions.Add(candidate);var selected=Select(checkedVersions);if(selected!=null)return new(selected.Path,checkedVersions,null);}return new(null,checkedVersions,NoMatch(checkedVersions));}
}
public static class TerminalActivation{
 /// <summary>
 /// Non-project terminals and custom shells get the command unchanged. PowerShell gets a prompt
 /// function and the notice, with single quotes doubled for its quoting. Other shells just echo the
 /// notice through `/k`.
 /// </summary>
 public static string ShellCommand(string command,bool isProjectEnvironment,bool isCustomShell,bool isPowerShell,string? notice=null){if(!isProjectEnvironment||isCustomShell)return command;if(isPowerShell){string startup="function global:prompt { '(.venv) PS ' + $PWD + '> ' }";if(notice!=null)startup+="; Write-Host '"+notice.TrimEnd('\r','\n').Replace("'","''")+"'";return command+" -NoExit -Command "+ProcessCommand.Quote(startup);}return notice==null?command:command+" /k "+ProcessCommand.Quote("echo "+notice.TrimEnd('\r','\n'));}
 public static string Notice(string version)=>"Using .venv (Python "+(string.IsNullOrEmpty(version)?"version unavailable":version)+")\r\n";
 /// <summary>
 /// The wrapper prints the notice, starts the command, keeps waiting through Ctrl+C, and exits with
 /// the child's exit code.
 /// </summary>
 public static string CustomShellWithNotice(string command,string python,string notice)=>new ProcessCommand(python,["-u","-c","import subprocess, sys\nprint(sys.argv[2], flush=True)\nchild = subprocess.Popen(sys.argv[1])\nwhile True:\n    try:\n        code = child.wait()\n        break\n    except KeyboardInterrupt:\n        pass\nsys.exit(code)",command,notice.TrimEnd('\r','\n')]).DisplayText;
}
