using System;
using System.IO;
using BepInEx;
using UnityEngine;

// The host: the game folder next to this program holds BepInEx/plugins with the built plug-ins.
// Plug-ins load first, as BepInEx does, then the game boots; each line read from standard input
// is a game console command, followed by a second of frames.
string game = Path.Combine(AppContext.BaseDirectory, "game");
Directory.SetCurrentDirectory(game);
Chainloader.Start(game);
GameBoot.Boot();
EngineLoop.RunFrames(60);
Console.WriteLine("Game console ready: type a command (help lists them).");
string line;
while ((line = Console.ReadLine()) != null)
{
    ConsoleScript.main.Execute(line);
    EngineLoop.RunFrames(60);
}
