// Starts the example host: JustDropItems.Host [--client] [--config DIR] [ACTIONS_FILE]; without a file, actions come from stdin.
using System;
using System.IO;
using JustDropItems.Example;

string file = null;
bool client = false;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--client") client = true;
    else if (args[i] == "--config" && i + 1 < args.Length) BepInEx.Paths.ConfigPath = args[++i];
    else file = args[i];
}

var host = new GameHost(Console.Out, client);
TextReader input = file != null ? new StreamReader(file) : Console.In;
for (string line; (line = input.ReadLine()) != null;)
    host.Act(line);
