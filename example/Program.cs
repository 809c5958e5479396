// The start: dotnet run --project example -- ITEM [PITCH] [CHARGE] [KEY]
// Holds drop for CHARGE seconds, presses KEY (the preview key) if given, throws, lets KEY go and
// prints what the mod shows along the way, at 60 frames a second; then the game quits.
using System;
using System.Globalization;
using UnityEngine;

if (args.Length == 0 || !Host.ItemNames.ContainsKey(args[0]))
{
    Console.Error.WriteLine("usage: ITEM [PITCH] [CHARGE] [KEY], ITEM one of cloud, warp, bounce, stone");
    return 2;
}
float pitch = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 30f;
float charge = args.Length > 2 ? float.Parse(args[2], CultureInfo.InvariantCulture) : 0.5f;
KeyCode? key = args.Length > 3 ? Enum.Parse<KeyCode>(args[3]) : null;

Host.LoadPlugin();
var host = new Host(args[0], pitch);
host.Character.input.dropIsPressed = true;
host.Run(charge);
host.Print($"charging for {charge} s");
if (key != null)
{
    host.Key(key.Value, true);
    host.Run(Host.FrameTime);
}
host.Character.input.dropIsPressed = false;
host.Run(2f);
host.Print("2 s after the throw");
if (key != null)
{
    host.Key(key.Value, false);
    host.Run(Host.FrameTime);
}
host.Run(3f);
host.Print("3 s later");
// The game quits: the scene goes, then the loader's object with the plug-in, and no frame runs after.
host.Dispose();
UnityEngine.Object.DestroyImmediate(CloudFungusPrediction.Plugin.Instance.gameObject);
host.Print("after the plug-in has unloaded");
return 0;
