// Starts the plug-in in the stand-in host: config in the folder given, else BepInEx/config under
// the working folder; then a few seconds of frames with no game world.
using System;
using System.IO;
using BepInEx;
using UnityEngine;

string folder = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
BaseUnityPlugin plugin = Host.Load(folder);
System.Console.WriteLine("Config: " + Path.GetFullPath(plugin.Config.ConfigFilePath));
Engine.Run(3f);
System.Console.WriteLine("Frames: " + Time.frameCount);
