/*
 * Process-wide trace facility built on System.Diagnostics.Trace. A single shared instance owns a
 * TraceSwitch and at most one file listener. The static constructor creates the instance with
 * tracing off. ChangeTracing must then be called with a file name and a level from 1 to 4 before
 * anything reaches disk. The static Trace* methods check the switch level and format each entry as
 * a timestamped header followed by indented message lines. The GetNextFilename helpers choose a
 * numbered file name that is not yet used, and MaybeCreateDirectory makes sure the file's folder
 * exists.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace Galvetro.Mediator {
	/// <summary>
	/// TraceHelper is used to make tracing in LanneRen easier.
	/// Usage: TraceHelper.TraceVerbose("A format {0} and {1} can be given.", something, something);
	/// Levels are: Error=1, Warning=2, Info=3, Verbose=4
    /// </summary>
	public class TraceHelper {
		const string fileTraceName = "LanneRenTrace";
		/// <summary>
		/// The shared instance that every static method reads through GetHelper.
		/// </summary>
		private static TraceHelper traceHelper = null;

		public static TraceHelper GetHelper() {
			return traceHelper;
		}

		static TraceHelper() {
            traceHelper = new TraceHelper("", 0);
        }

		private string traceFileName = "";
		private int traceLevel = 0;
        private TraceSwitch traceSwitch = null;
        private TextWriterTraceListener traceListener = null;

		/// <summary>
		/// Create a new instance of TraceHelper.
		/// </summary>
		/// <param name="traceFileName">The trace file to write to.</param>
		/// <param name="traceLevel">The trace level; 0 turns tracing off.</param>
		protected TraceHelper(string traceFileName, int traceLevel) {
			// Clearing the global listener collection drops any listener registered earlier. After
			// this, output goes only to the file listener that ChangeTracing attaches.
			System.Diagnostics.Trace.Listeners.Clear();
			ChangeTracing(traceFileName, traceLevel);
		}

		private void Trace(string type, string format, params object[] list) {
			// Each entry is a header line such as "yyMMdd HH:mm:ss.fff ERROR", then each message
			// line indented by two spaces, then a blank line that separates entries.
			System.Diagnostics.Trace.WriteLine(DateTime.Now.ToString("yyMMdd HH:mm:ss.fff ") + type);
			StringReader sr = new StringReader(string.Format(format, list));
			string line;
			while ((line = sr.ReadLine()) != null) {
				System.Diagnostics.Trace.WriteLine("  " + line);
			}
			System.Diagnostics.Trace.WriteLine("");
		}

		/// <summary>
		/// Trace always.
		/// </summary>
		/// <param name="format">A format string.</param>
		/// <param name="list">A list of arguments matching the format.</param>
		public static void TraceAlways(string format, params object[] list) {
			// Ignores the switch level, but still writes nothing unless a file listener is
			// attached.
			GetHelper().Trace("-", format, list);
		}

		/// <summary>
		/// Trace an Error.
		/// </summary>
		/// <param name="format">A format string.</param>
		/// <param name="list">A list of arguments matching the format.</param>
        public static void TraceError(string format, params object[] list) {
			TraceHelper helper = GetHelper();
            if (helper.traceSwitch.TraceError) {
				helper.Trace("ERROR", format, list);
			}
		}

		/// <summary>
		/// Trace an Info message.
		/// </summary>
		/// <param name="format">A format string.</param>
		/// <param name="list">A list of arguments matching the format.</param>
		public static void TraceInfo(string format, params object[] list) {
			TraceHelper helper = GetHelper();
			if (helper.traceSwitch.TraceInfo) {
				helper.Trace("INFO", format, list);
			}
		}

		/// <summary>
		/// Trace a Warning message.
		/// </summary>
		/// <param name="format">A format string.</param>
		/// <param name="list">A list of arguments matching the format.</param>
		public static void TraceWarning(string format, params object[] list) {
			TraceHelper helper = GetHelper();
			if (helper.traceSwitch.TraceWarning) {
				helper.Trace("WARNING", format, list);
			}
		}

		/// <summary>
		/// Trace a Verbose message.
		/// </summary>
		/// <param name="format">A format string.</param>
		/// <param name="list">A list of arguments matching the format.</param>
		public static void TraceVerbose(string format, params object[] list) {
			TraceHelper helper = GetHelper();
			if (helper.traceSwitch.TraceVerbose) {
				helper.Trace("VERBOSE", format, list);
			}
		}

        /// <summary>
        /// Check if verbose levels are allowed for debugging. If not, we can skip some debugging,
        /// thus making better performance
        /// </summary>
		public static bool IsVerbose {
			get {
				// Lets callers skip building expensive verbose messages when the verbose level is
				// not enabled.
				return (GetHelper().traceSwitch.TraceVerbose);
			}
		}

		public void ChangeTracing(string traceFileName, int traceLevel) {
			if(traceSwitch== null)
                traceSwitch = new TraceSwitch("FileTraceLevel", "Sets level of file tracing 0=off 1=error 2=warning 3=info 4=verbose");
			// The level is clamped to the range 0..4 and cast straight to TraceLevel, where 0 is
			// Off and 4 is Verbose. For example, 7 becomes 4 and -1 becomes 0.
			if (traceLevel < 0) {
				traceLevel = 0;
			}
			if (traceLevel > 4) {
				traceLevel = 4;
			}
            traceSwitch.Level = (TraceLevel)traceLevel;

			// Remove the old target, which a new one made below replaces
			if (this.traceLevel > 0 || this.traceFileName != traceFileName) {
				System.Diagnostics.Trace.Listeners.Remove(fileTraceName);
				if (traceListener != null)
					traceListener.Close();
			}

			// Create a new target if a name is provided.
			if (traceLevel > 0 && traceFileName != "") {
                traceListener = new TextWriterTraceListener(traceFileName, fileTraceName);
                System.Diagnostics.Trace.Listeners.Add(traceListener);
				// AutoFlush pushes each line to the file as soon as it is written.
				System.Diagnostics.Trace.AutoFlush = true;
			}

			// Update the internal state
			this.traceFileName = traceFileName;
			this.traceLevel = traceLevel;
        }

		/// <summary>
		/// The method is a helper to find the next filename in a directory.
		/// It looks for files basename-num.ext and calculates the largest num.
		/// Returns path\basename-(num+1).extension.
		/// If necessary, it modifies the path and extension to make a valid filename.
		/// </summary>
		/// <param name="path"> path of the trace directory (to basename)
		/// <param name="basename"> filename (without extension)
		/// <param name="ext"> the file extension
		/// <returns> path\basename-num.ext
		public static string GetNextFilename(string path, string basename, string ext) {
			// If no matching file exists, or the directory is missing, max stays 0 and the result
			// ends in "-1".
			int max = 0;

			// Fix to make a valid filename
			if(path.Length>0 && path[path.Length-1]!='\\') path += "\\";
			// Normalises the inputs: path "C:\logs" becomes "C:\logs\", and ext "txt" becomes
			// ".txt".
			if(ext!="" && ext[0]!='.') ext = "."+ext;

			// Check existing files
			DirectoryInfo di = new DirectoryInfo(path);
			if(di.Exists) {
				
				// Parse all files finding valid matches
				Regex expr = new Regex("^"+Regex.Escape(basename)+@"-([0-9]+)"+Regex.Escape(ext)+"$");
				foreach(FileInfo fi in di.GetFiles()) {
					
					// Does the filename match?
					Match m = expr.Match(fi.Name);
					if(m.Success) {
						
						// Convert num-string to number
						int num = Int32.Parse(m.Groups[1].ToString());
						// Compare to max
						if(num>max) max = num;

					}
				}
			}

			// Return path\basename-(num+1).extension
			return path+basename+@"-"+(max+1)+ext;
		}

		/// <summary>
		/// This is a helper that splits the name path\name.ext before calling
		/// the above method.
		/// </summary>
		/// <param name="path"> path\basename.ext, path may be empty and path separator may be / or \
		/// <returns> path\basename-num.ext
		public static string GetNextFilename(string name) {
			FileInfo fi = new FileInfo(name);
			string path = fi.DirectoryName;
			string basename = fi.Name;
			string ext = fi.Extension;
			// FileInfo splits the name for us. For example, "C:\logs\trace.txt" gives directory
			// "C:\logs", name "trace.txt" and extension ".txt", and removing the extension leaves
			// basename "trace".
			basename = basename.Remove(basename.Length-ext.Length,ext.Length);
			return GetNextFilename(path,basename,ext);
		}

		/// <summary>
		/// Check for existence of path part of trace file and make
		/// the directories if missing.
		/// </summary>
		/// <param name="filename"> to be created path\name.ext 
		public static void MaybeCreateDirectory(string filename) {
			FileInfo fi = new FileInfo(filename);
			if(!fi.Directory.Exists) {
				// Creates any missing parent directories as well, not just the last folder in the
				// path.
				fi.Directory.Create();
			}
		}
	}
}
