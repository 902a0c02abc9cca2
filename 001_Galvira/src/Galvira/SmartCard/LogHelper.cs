#undef DEBUG
using System;
using System.Diagnostics;

namespace Galvira.SmartCard
{
    /// <summary>
    /// Provides conditional compilation methods for writing trace messages of APDUs
    /// for production debugging.
    /// </summary>
    /// <remarks>
    /// This class demonstrates how you can use a single method name overloaded with
    /// two default methods, one that defines trace behavior for a production situation
    /// and the other that defines trace behavior for normal development usage.
    /// Use the conditional compilation switch <b>DEBUG</b> to compile the common library
    /// with the full set of trace and log routines for testing and development.
    /// Run-time variables set by the <b>SetTrace</b> method control whether or not logging
    /// occurs while the application is executing.
    /// <para>
    /// /// Note that conditional methods must return <c>void</c>!.
    /// </para>
    /// </remarks>
    public sealed class LogHelper
    {
        private static bool traceEnabled;
        private static string indentString;
        private static int indentLevel;

        #region public access methods

        /// <summary>
        /// Turns trace output on or off.
        /// </summary>
        /// <param name="onOff">Trace on or off.</param>
        public static void SetTrace(bool onOff)
        {
            traceEnabled= onOff;
        }

        /// <summary>
        /// Resets persistent variable used to indent output messages.
        /// </summary>
        public static void Reset()
        {
            // Until Reset runs, indentString is null. String concatenation treats null as empty,
            // so no indentation is added.
            LogHelper.indentString = String.Empty;
        }

        #endregion

        #region internal access methods

        /// <summary>
        /// Prepares a string for the log output, indented by its nesting level.
        /// </summary>
        /// <param name="msg">A string containing the text to write.</param>
        public static void WriteLine(string msg)
        {
            if (traceEnabled)
            {
                // Empty messages skip indentation, so they never change the nesting level.
                if (msg != "")
                {
                    String szIndent= "";
                    // The level is raised before the indent is built and lowered after it. An
                    // entering line and its matching exiting line therefore share the same depth;
                    // for example, both are at level 1 for a top-level method.
                    if (msg.Contains(".entering"))
                        ++indentLevel;

                    for (int i= 0; i < indentLevel; ++i)
                        szIndent += indentString;

                    if (msg.Contains(".exiting"))
                    {
                        // The level never drops below zero, even when an exiting line has no
                        // matching entering line.
                        if (indentLevel > 0)
                            --indentLevel;
                    }

                    msg = szIndent + msg;
                }
                Trace.WriteLine(msg);
            }
        }
        #endregion
    }
}
