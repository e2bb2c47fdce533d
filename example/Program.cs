/*
 * Runs one host session, executing each standard-input line until input ends, then ending it.
 */
using System;
using System.IO;
using Quaroren.LethalSnapRewards.Example;

ExampleHost.LoadPlugins(Path.Combine(Directory.GetCurrentDirectory(), "config"));
var host = new ExampleHost();
for (string line; (line = Console.ReadLine()) != null;) host.Execute(line);
host.End();
