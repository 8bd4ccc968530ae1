/*
 * Reads HTML from the named files, or from standard input when none are given, and runs every -q
 * XPath query against each parsed document. Each match prints one line: an attribute match prints
 * the attribute's value, and any other match prints the node's inner text, with whitespace
 * collapsed. A usage error exits with code 1, and any other exception prints its message and exits
 * with code 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.XPath;
using HtmlAgilityPack;

namespace Mivira.HtmlQuery {
    class Program {
        static void Usage ()
        {
            Console.Error.WriteLine ("usage: hquery [-q <xpath-query>]... [<input-file>...]");
            Console.Error.WriteLine ("Queries input HTML (defaults to standard input) for xpath locations and prints inner text of all found.");
            Console.Error.WriteLine ("At least one query must be specified.");
            Environment.Exit (1);
        }
        
        /// <summary>
        /// Trims, then turns each run of control characters (below 32) that follows a visible
        /// character into one space, e.g. "a\r\nb" becomes "a b"; tabs count as control characters.
        /// </summary>
        static string Conflate (string text)
        {
            var builder = new StringBuilder ();
            var afterNonSpace = false;
            var trimmedText = text.Trim ();
            for (var i = 0; i < trimmedText.Length; i++) {
                char c = trimmedText [i];
                if (c >= 32) {
                    // A space (32) is kept but does not count as visible, so "a \nb" yields "a b"
                    // rather than "a  b".
                    afterNonSpace = (c > 32);
                    builder.Append (c);
                } else if (afterNonSpace) {
                    builder.Append (' ');
                    afterNonSpace = false;
                }
            }
            return builder.ToString ();
        }
        
        static void Process (TextReader source, IEnumerable<string> xpaths)
        {
            var doc = new HtmlDocument ();
            doc.Load (source);
            foreach (var xpath in xpaths) {
                // The navigator, unlike SelectNodes, tells an attribute step from its owning element.
                foreach (HtmlNodeNavigator item in doc.CreateNavigator ().Select (xpath)) {
                    // For an attribute step, the navigator sits on the owning element, so the
                    // attribute is looked up there by its local name.
                    object node = item.NodeType == XPathNodeType.Attribute ? item.CurrentNode.Attributes [item.LocalName] : item.CurrentNode;
                    if (node is HtmlAttribute)
                        Console.WriteLine (Conflate (((HtmlAttribute)node).Value));
                    else
                        Console.WriteLine (Conflate (((HtmlNode)node).InnerText));
                }
            }
        }
        
        static void Main (string [] args)
        {
            var queries = new List<string> ();
            var files = new List<string> ();
            try {
                for (int i = 0; i < args.Length; i++) {
                    switch (args[i]) {
                    case "-q":
                        {
                            i ++;
                            // Usage exits the process, so a trailing -q never reaches the index
                            // below.
                            if (i >= args.Length) Usage ();
                            queries.Add (args [i]);
                        }
                        break;
                    default:
                        files.Add (args [i]);
                        break;
                    }
                }
                if (queries.Count == 0) Usage ();
                if (files.Count == 0) {
                    Process (Console.In, queries);
                } else {
                    foreach (var path in files) {
                        // Each file is parsed on its own, so output runs in file order, then query
                        // order.
                        using (var input = File.OpenText (path))
                            Process (input, queries);
                    }
                }
            } catch (Exception ex) {
                Console.Error.WriteLine (ex.Message);
                Environment.Exit (2);
            }
        }
    }
}
