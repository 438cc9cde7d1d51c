// The game's part: starts the stand-in game with the mod on a heightmap and feeds it the player's
// typed input, one line at a time, from standard input.
using Vintagestory.Server;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: Example HEIGHTMAP.pgm BLOCKS_PER_PIXEL [--mod MODID] DATA_FOLDER");
    return 2;
}
var mods = new List<string>();
var rest = new List<string>();
for (int i = 0; i < args.Length; i++)
    if (args[i] == "--mod" && i + 1 < args.Length) mods.Add(args[++i]); else rest.Add(args[i]);
using var session = new GameSession(rest[0], int.Parse(rest[1]), rest[2], mods, Console.Out);
string line;
while ((line = Console.ReadLine()) != null && session.Execute(line)) { }
return 0;
