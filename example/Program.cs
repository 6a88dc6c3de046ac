// The host program: loads the plug-in as BepInEx would, with its cfg in BepInEx/config under the
// working directory, loads a listen-server world with one player and plays the steps it is given,
// for example: 31 sleep astrolabe
using System.IO;

Host host = new Host(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
host.LoadWorld();
foreach (string step in args)
{
    host.Step(step);
}
