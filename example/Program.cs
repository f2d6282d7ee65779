/*
 * Runs each non-blank action line on one Host, taken from the file given as the first argument or
 * from the built-in list. A failing line prints its error, and the state is printed after every
 * line.
 */
using System;
using System.IO;
using System.Linq;

var host = new Host();
var actions = args.Length > 0 ? File.ReadAllLines(args[0]) : new[] { "open", "search BRONZÉ", "search", "tab 12", "tab 0", "click 5", "move 1", "move 0", "click 60", "drop 0", "scroll", "drag 40 -25", "close", "open", "language French", "takeall", "close" };
foreach (var line in actions.Where(l => l.Trim() != ""))
{
    Console.WriteLine("> " + line);
    try { host.Do(line); }
    catch (Exception e) { Console.WriteLine("  Can't do this line: " + (e.InnerException ?? e).Message); }
    host.Print();
}
