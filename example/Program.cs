// The host's part: what the BepInEx loader and the game do around the plugin. It creates the
// plugin with a log and config under a BepInEx folder of its own, calls Load, builds a small
// world, loads the world scene, spawns the player and runs frames.
using System;
using System.IO;
using AskaTidyTerrain;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

Paths.BepInExRootPath = Path.Combine(AppContext.BaseDirectory, "BepInEx");
Directory.CreateDirectory(Paths.BepInExRootPath);
var logFile = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")) { AutoFlush = true };
ManualLogSource.Sink = line => { Console.WriteLine(line); logFile.WriteLine(line); };

// The loader's part.
var plugin = new Plugin();
plugin.Load();
Console.WriteLine($"config: {plugin.Config.ConfigFilePath}");
