/*
 * Runs the built hquery in a child process and checks its exit code, standard output and standard
 * error together. Run feeds HTML on standard input, while Page writes HTML to a temporary file
 * whose path is passed as an argument. The facts cover output format, query and file order, and
 * exit codes 1 for usage and 2 for failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Mivira.HtmlQuery.Tests {
    // Runs the built hquery as a user does: Usage and failures end its process.
    public class HqueryTests {
        static (int code, string output, string error) Run (string input, params string [] args)
        {
            var info = new ProcessStartInfo ("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add (Path.Combine (AppContext.BaseDirectory, "hquery.dll"));
            foreach (var arg in args)
                info.ArgumentList.Add (arg);
            using (var process = Process.Start (info)) {
                process.StandardInput.Write (input);
                // Closing the input gives the tool end of input, so it stops reading and can
                // finish.
                process.StandardInput.Close ();
                // Standard error is drained asynchronously while standard output is read to the
                // end, because reading both synchronously could block once the child fills the
                // unread pipe.
                var error = process.StandardError.ReadToEndAsync ();
                var output = process.StandardOutput.ReadToEnd ();
                process.WaitForExit ();
                return (process.ExitCode, output, error.Result);
            }
        }

        static string Page (string html)
        {
            var path = Path.GetTempFileName ();
            File.WriteAllText (path, html);
            return path;
        }

        [Fact]
        public void QueriesStandardInputAndConflatesControlCharacters ()
        {
            // The space, CR, LF and tab collapse to one space, so "a \r\nb\tc" prints "a b c", and
            // //nothing prints no line.
            Assert.Equal ((0, "a b c\nd\n", ""), Run ("<p>a \r\nb\tc</p><p>d</p>", "-q", "//p", "-q", "//nothing"));
        }

        [Fact]
        public void QueriesEachFileByEveryQueryInArgumentOrder ()
        {
            var first = Page ("<p>1</p><i>2</i>");
            var second = Page ("<p>3</p><i>4</i>");
            // Files form the outer loop and queries the inner: the first file gives 1 then 2, the
            // second 3 then 4.
            Assert.Equal ((0, "1\n2\n3\n4\n", ""), Run ("", "-q", "//p", "-q", "//i", first, second));
        }

        [Fact]
        public void PrintsTheValueOfASelectedAttribute ()
        {
            Assert.Equal ((0, "/x\ny\nX\nY\n", ""), Run ("<a href=\"/x\">X</a><a href=\"y\">Y</a>", "-q", "//a/@href", "-q", "//a"));
        }

        [Fact]
        public void NoQueryOrTrailingQueryPrintsUsageAndExitsOne ()
        {
            foreach (var args in new [] { new string [0], new [] { "-q", "//p", "-q" } }) {
                var (code, output, error) = Run ("<p>a</p>", args);
                Assert.Equal ((1, ""), (code, output));
                Assert.StartsWith ("usage: hquery", error);
            }
        }

        [Fact]
        public void UnreadableFileOrFailingQueryPrintsTheMessageAndExitsTwo ()
        {
            var missing = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ());
            var (code, output, error) = Run ("", "-q", "//p", Page ("<p>1</p>"), missing);
            // The first file's output still appears before the missing file ends the run.
            Assert.Equal ((2, "1\n"), (code, output));
            Assert.Contains (missing, error);
            Assert.Equal ((2, "", "Expression must evaluate to a node-set.\n"), Run ("<p>a</p>", "-q", "count(//p)"));
        }
    }
}
