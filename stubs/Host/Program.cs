// The start program: does the loader's and the game's part around the plug-in and reads commands
// from standard input (see the README for the options and commands).
using System;
using Solstice.Host;

var options = HostOptions.Parse(args);
var host = new GameHost(options);
host.Start();
string line;
while ((line = System.Console.In.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    System.Console.Out.WriteLine("> " + line.Trim());
    if (!host.Execute(line.Trim())) break;
}
host.Stop();
