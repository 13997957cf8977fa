// The start: parses the options, runs the host's steps in order and prints, per job, what the plug-in produced.
using System;
using System.Linq;
using MikuGlider.Example;

var options = new Host.Options();
// Options are read in pairs, so a flag at the end with no value after it is ignored, because the
// loop needs i + 1 to be in range.
for (int i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--config": options.ConfigDir = args[i + 1]; break;
        case "--skin": options.Skin = args[i + 1]; break;
        case "--other-skin": options.OtherSkin = args[i + 1]; break;
        case "--popup": options.Popup = args[i + 1]; break;
        default: Console.Error.WriteLine("Unknown option " + args[i] + " (use --config DIR, --skin KEY, --other-skin KEY, --popup TEXT)"); return 2;
    }
Host host;
// Bad option values come as an ArgumentException from building or running the host, and they end
// with exit code 2, the same as an unknown option.
try { host = new Host(options).Run(9); }
catch (ArgumentException error) { Console.Error.WriteLine(error.Message); return 2; }
Console.WriteLine();
foreach (var (job, results) in host.Results)
{
    Console.WriteLine($"Job {job}: {Host.Jobs[job]}");
    foreach (var (key, value) in results) Console.WriteLine($"    {key}: {value}");
}
var problems = host.Problems.ToList();
Console.WriteLine($"Warnings and errors logged: {problems.Count}");
problems.ForEach(p => Console.WriteLine("    " + p));
// The exit code is 0 only when nothing was logged; any warning or error gives 1.
return problems.Count == 0 ? 0 : 1;
