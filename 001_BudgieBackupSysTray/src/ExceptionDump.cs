/*
 * Builds a plain-text diagnostic report for any thrown object and is written so that building it
 * cannot itself throw. Describe wraps DescribeCore, which writes a header of process and machine
 * facts. It then either records a non-Exception object or hands the exception to AppendException.
 * That method recurses through inner exceptions and aggregate members with growing indentation and
 * calls AppendTypeSpecifics for per-type extras. Every risky read goes through a Safe* helper that
 * turns a throw or null into a placeholder string, so one bad property costs one field rather than
 * the report.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BudgieBackupSysTray
{
    /// <summary>
    /// Developer-only exception diagnostics.
    ///
    /// The singular goal: when the tray hits an unexplained failure with no on-screen message, whoever
    /// pastes the report gets a COMPLETE, self-contained dump - every exception type and message and
    /// HRESULT, every Data entry, the whole inner-exception chain with every aggregate member uncollapsed,
    /// loader exceptions, and every stack trace - so the full root cause can be diagnosed without asking
    /// for a repro or re-running anything.
    ///
    /// CONTRACT: Describe() MUST NOT THROW. It runs inside catch blocks where the exception being
    /// described could be anything. Every property read is wrapped in its own try/catch, and the whole
    /// builder is wrapped in a final one.
    /// </summary>
    internal static class ExceptionDump
    {
        /// <summary>
        /// Returns the finished report text. If DescribeCore throws anyway, the caller still gets a
        /// short string with the builder's failure and the original object's raw ToString, so
        /// nothing escapes into the calling catch block.
        /// </summary>
        public static string Describe(object exceptionObject, string context = null)
        {
            try
            {
                return DescribeCore(exceptionObject, context);
            }
            catch (Exception ex)
            {
                // The partial StringBuilder content is lost here, and only the failure type, its
                // message and the raw object text survive.
                return "EXCEPTION REPORT FAILED TO BUILD: " + ex.GetType().Name + ": " + ex.Message
                     + Environment.NewLine + "Original (raw): " + SafeToString(exceptionObject);
            }
        }

        /// <summary>
        /// Writes the environment header first so it appears even when the thrown object turns out
        /// not to be an Exception. Both paths end with the same closing rule line.
        /// </summary>
        private static string DescribeCore(object exceptionObject, string context)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("================ EXCEPTION REPORT ================");
            if (!string.IsNullOrEmpty(context))
            {
                sb.AppendLine("Context      : " + context);
            }
            // Milliseconds are kept so several reports written close together can be ordered; the
            // local line adds the UTC offset through "zzz".
            sb.AppendLine("UTC Time     : " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            sb.AppendLine("Local Time   : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"));
            sb.AppendLine("App Version  : " + SafeAppVersion());
            sb.AppendLine("Exe Path     : " + SafeExePath());
            sb.AppendLine("Process      : " + SafeProcessName() + "  PID " + SafePid());
            sb.AppendLine("CLR Version  : " + SafeGet(() => System.Environment.Version.ToString()));
            sb.AppendLine("Framework    : " + SafeGet(() => AppContext.TargetFrameworkName ?? "<null>"));
            sb.AppendLine("OS           : " + SafeGet(() => System.Environment.OSVersion.ToString()));
            sb.AppendLine("Process Bits : " + SafeGet(() => System.Environment.Is64BitProcess ? "64-bit" : "32-bit"));
            sb.AppendLine("Machine/User : " + SafeGet(() => System.Environment.MachineName + " / " + System.Environment.UserName));
            sb.AppendLine("Privileged   : " + SafeGet(() => System.Environment.IsPrivilegedProcess.ToString()));
            // Integer division truncates, so 157,286,400 bytes shows as 150 MB and anything under
            // 1 MB shows as 0 MB.
            sb.AppendLine("Working Set  : " + SafeGet(() => (System.Environment.WorkingSet / 1024 / 1024).ToString() + " MB"));
            // Passing false reads the current estimate without forcing a collection, so the report
            // does not change the heap it describes.
            sb.AppendLine("Managed Heap : " + SafeGet(() => (GC.GetTotalMemory(false) / 1024 / 1024).ToString() + " MB"));
            sb.AppendLine("Thread       : " + SafeThreadInfo());
            sb.AppendLine("Culture      : " + SafeGet(() => Thread.CurrentThread.CurrentCulture.Name + " / UI " + Thread.CurrentThread.CurrentUICulture.Name));
            sb.AppendLine("CommandLine  : " + SafeGet(() => System.Environment.CommandLine));
            sb.AppendLine("CurrentDir   : " + SafeGet(() => System.Environment.CurrentDirectory));
            sb.AppendLine("--------------------------------------------------");

            // A null argument and a thrown object that is not an Exception both take this branch,
            // and the null case prints "<null>" for type and value.
            Exception ex = exceptionObject as Exception;
            if (ex == null)
            {
                object raw = exceptionObject;
                sb.AppendLine("NON-EXCEPTION OBJECT THROWN (or null)");
                sb.AppendLine("  Type  : " + (raw == null ? "<null>" : SafeGet(() => raw.GetType().AssemblyQualifiedName)));
                sb.AppendLine("  Value : " + SafeToString(raw));
                sb.AppendLine("  Stack at point of capture:");
                // There is no throw-side trace for a non-Exception object, so the current stack is
                // the only location information available.
                sb.AppendLine(Indent(SafeGet(() => System.Environment.StackTrace), "    "));
                sb.AppendLine("==================================================");
                return sb.ToString();
            }

            AppendException(sb, ex, 0);

            sb.AppendLine("--------------------------------------------------");
            sb.AppendLine("Handler-side stack (where the exception was caught):");
            // Environment.StackTrace is taken here, inside the reporting call, so it shows the
            // catching path, while each StackTrace written earlier shows the throwing path.
            sb.AppendLine(Indent(SafeGet(() => System.Environment.StackTrace), "  "));
            sb.AppendLine("==================================================");
            return sb.ToString();
        }

        // -------------------------------------------------------------------
        // Recursive exception body
        // -------------------------------------------------------------------
        private static void AppendException(StringBuilder sb, Exception ex, int depth)
        {
            // Depth starts at 0, so levels 0 through 20 (21 in all) are written before truncation;
            // aggregate members also add one level each, so deep nesting of either kind counts
            // toward this limit.
            if (depth > 20)
            {
                sb.AppendLine("  ... inner exception chain deeper than 20, truncated ...");
                return;
            }
            // Two spaces per level, e.g. depth 3 gives a six-space pad on every line of that
            // exception.
            string pad = new string(' ', depth * 2);
            string banner = depth == 0 ? "EXCEPTION" : "INNER EXCEPTION (depth " + depth + ")";

            sb.AppendLine(pad + "--- " + banner + " ---");
            sb.AppendLine(pad + "Type       : " + SafeGet(() => ex.GetType().FullName ?? "<null>"));
            sb.AppendLine(pad + "Assembly   : " + SafeGet(() => ex.GetType().Assembly.FullName ?? "<null>"));
            sb.AppendLine(pad + "Message    : " + SafeGet(() => ex.Message));
            // X8 prints the 32-bit pattern and the second value is the signed decimal, e.g. an
            // HResult of -1 prints as 0xFFFFFFFF (-1).
            sb.AppendLine(pad + "HResult    : 0x" + SafeGet(() => ex.HResult.ToString("X8")) + " (" + SafeGet(() => ex.HResult.ToString()) + ")");
            sb.AppendLine(pad + "Source     : " + SafeGet(() => ex.Source ?? "<null>"));
            sb.AppendLine(pad + "HelpLink   : " + SafeGet(() => ex.HelpLink ?? "<null>"));
            sb.AppendLine(pad + "TargetSite : " + SafeTargetSite(ex));

            // The Data heading appears only when at least one entry exists.
            if (ex.Data != null && ex.Data.Count > 0)
            {
                sb.AppendLine(pad + "Data       :");
                // If enumeration throws partway, entries already written stay and one marker line
                // is added after them.
                try
                {
                    foreach (DictionaryEntry entry in ex.Data)
                    {
                        sb.AppendLine(pad + "  [" + SafeToString(entry.Key) + "] = " + SafeToString(entry.Value));
                    }
                }
                catch
                {
                    sb.AppendLine(pad + "  <enumeration of Data failed>");
                }
            }

            // Type-specific fields come before the stack trace so every header field for one
            // exception sits together.
            AppendTypeSpecifics(sb, ex, pad);

            sb.AppendLine(pad + "StackTrace :");
            sb.AppendLine(Indent(SafeGet(() => ex.StackTrace ?? "<no stack trace>"), pad + "  "));

            // AggregateException: the thing async code throws. Its message is useless on its own; the
            // real cause is in the members. Flatten then walk every one uncollapsed.
            if (ex is AggregateException aggEx)
            {
                try
                {
                    // Flatten merges nested AggregateExceptions into one member list, so every
                    // leaf appears at depth + 1 with its own inner chain walked by the recursive
                    // call.
                    AggregateException flat = aggEx.Flatten();
                    sb.AppendLine(pad + "AggregateException contains " + flat.InnerExceptions.Count + " inner exception(s):");
                    for (int i = 0; i < flat.InnerExceptions.Count; i++)
                    {
                        sb.AppendLine(pad + "  >>> Aggregate member " + (i + 1) + " of " + flat.InnerExceptions.Count);
                        AppendException(sb, flat.InnerExceptions[i], depth + 1);
                    }
                    // Returning skips the InnerException step below, because for an
                    // AggregateException that property is its first member, which has already been
                    // written.
                    return;
                }
                catch
                {
                    // On failure the code falls through to the plain InnerException walk, and any
                    // member output already appended stays in the report.
                    sb.AppendLine(pad + "<failed to flatten AggregateException>");
                }
            }

            if (ex.InnerException != null)
            {
                AppendException(sb, ex.InnerException, depth + 1);
            }
        }

        /// <summary>
        /// All checks share one try, so a throw in one stops the checks after it. They are separate
        /// ifs rather than else-ifs so a type matching several gets every section, e.g. a
        /// Win32Exception is also an ExternalException and shows both NativeError and ErrorCode.
        /// </summary>
        private static void AppendTypeSpecifics(StringBuilder sb, Exception ex, string pad)
        {
            try
            {
                // ReflectionTypeLoadException holds the real reasons a type failed to load.
                if (ex is ReflectionTypeLoadException rtle && rtle.LoaderExceptions != null)
                {
                    sb.AppendLine(pad + "LoaderExceptions (" + rtle.LoaderExceptions.Length + "):");
                    foreach (Exception le in rtle.LoaderExceptions)
                    {
                        // Loader exceptions are written with their full ToString rather than
                        // through AppendException, so they carry no depth banner and do not count
                        // toward the depth limit.
                        sb.AppendLine(Indent(le == null ? "<null>" : le.ToString(), pad + "  "));
                    }
                }

                if (ex is FileNotFoundException fnf)
                {
                    sb.AppendLine(pad + "FileName   : " + (fnf.FileName ?? "<null>"));
                    sb.AppendLine(pad + "FusionLog  : " + (fnf.FusionLog ?? "<null>"));
                }
                if (ex is FileLoadException fle)
                {
                    sb.AppendLine(pad + "FileName   : " + (fle.FileName ?? "<null>"));
                    sb.AppendLine(pad + "FusionLog  : " + (fle.FusionLog ?? "<null>"));
                }
                if (ex is TypeInitializationException tie)
                {
                    sb.AppendLine(pad + "TypeName   : " + (tie.TypeName ?? "<null>"));
                }
                if (ex is ArgumentException aex && aex.ParamName != null)
                {
                    sb.AppendLine(pad + "ParamName  : " + aex.ParamName);
                }
                if (ex is System.ComponentModel.Win32Exception win32)
                {
                    sb.AppendLine(pad + "NativeError: " + win32.NativeErrorCode + " (0x" + win32.NativeErrorCode.ToString("X8") + ")");
                }
                if (ex is ExternalException ext)
                {
                    sb.AppendLine(pad + "ErrorCode  : 0x" + ext.ErrorCode.ToString("X8"));
                }
                // FileNotFoundException and FileLoadException are IOExceptions too, and they are
                // excluded because their file details are already written above.
                if (ex is IOException ioe && !(ex is FileNotFoundException) && !(ex is FileLoadException))
                {
                    sb.AppendLine(pad + "IO HResult : 0x" + ioe.HResult.ToString("X8"));
                }
            }
            catch
            {
                sb.AppendLine(pad + "<failed to read type-specific properties>");
            }
        }

        /// <summary>
        /// Prefixes every line with the pad after normalising CRLF to LF, e.g. "a\r\nb" with pad "
        /// " becomes "  a\n  b". Null or empty text becomes a visible "&lt;empty&gt;" marker.
        /// </summary>
        private static string Indent(string text, string pad)
        {
            if (string.IsNullOrEmpty(text))
            {
                return pad + "<empty>";
            }
            return pad + text.Replace("\r\n", "\n").Replace("\n", "\n" + pad);
        }

        // -------------------------------------------------------------------
        // Safe readers - any of these can themselves throw
        // -------------------------------------------------------------------
        private static string SafeGet(Func<string> read)
        {
            // A null result becomes "<null>", and a throw becomes "<unavailable: TypeName>", so
            // the failing exception's own message is never shown.
            try { return read() ?? "<null>"; }
            catch (Exception ex) { return "<unavailable: " + ex.GetType().Name + ">"; }
        }

        private static string SafeToString(object o)
        {
            try { return o == null ? "<null>" : (o.ToString() ?? "<null>"); }
            catch (Exception ex) { return "<ToString() threw " + ex.GetType().Name + ">"; }
        }

        private static string SafeTargetSite(Exception ex)
        {
            try
            {
                MethodBase ms = ex.TargetSite;
                if (ms == null)
                {
                    return "<null>";
                }
                // Writes "?" for the type part when there is no declaring type, or when that type
                // has no full name.
                return (ms.DeclaringType != null ? ms.DeclaringType.FullName ?? "?" : "?") + "." + ms.Name;
            }
            catch
            {
                return "<unavailable>";
            }
        }

        private static string SafeThreadInfo()
        {
            try
            {
                Thread t = Thread.CurrentThread;
                return "Id=" + t.ManagedThreadId + "  Name=" + (t.Name ?? "<null>")
                    + "  Pool=" + t.IsThreadPoolThread + "  Background=" + t.IsBackground
                    + "  Apartment=" + t.GetApartmentState();
            }
            catch { return "<unavailable>"; }
        }

        /// <summary>
        /// Reports two versions: the entry assembly's (falling back to the executing assembly) and
        /// the executable's file version. The file version is read only when the process path
        /// exists on disk, otherwise it stays "&lt;unknown&gt;".
        /// </summary>
        private static string SafeAppVersion()
        {
            try
            {
                string exe = System.Environment.ProcessPath;
                string fileVersion = "<unknown>";
                if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
                {
                    fileVersion = FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "<null>";
                }
                string asmVersion = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString()
                                 ?? "<null>";
                return "assembly " + asmVersion + ", file " + fileVersion;
            }
            catch { return "<unavailable>"; }
        }

        private static string SafeExePath()
        {
            // When ProcessPath is null, the application base directory is shown instead, so this
            // line may hold a folder rather than an executable.
            try { return System.Environment.ProcessPath ?? System.AppContext.BaseDirectory; }
            catch { return "<unavailable>"; }
        }

        private static string SafeProcessName()
        {
            try { return Process.GetCurrentProcess().ProcessName; }
            catch { return "<unavailable>"; }
        }

        private static string SafePid()
        {
            try { return System.Environment.ProcessId.ToString(); }
            catch { return "?"; }
        }
    }
}
