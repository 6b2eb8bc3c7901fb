using System;
using System.IO;

// Starts the host in the current folder and reads one action per line until input ends.
using var host = new Host(Console.Out, Directory.GetCurrentDirectory());
Console.WriteLine("Type actions, one per line (see README).");
host.Start();
string line;
while ((line = Console.ReadLine()) != null) host.Execute(line);
