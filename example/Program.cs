// The start: loads the plugin as BepInEx does and plays the match script named by the argument as
// the game would, one event a line (see match.txt), printing what the mod logs, sends and shows.
using System.Globalization;

var script = File.ReadAllLines(args[0]).Select(l => l.Split('#')[0].Trim()).Where(l => l.Length > 0).ToList();
Host.Load(script.Contains("rwf"));
foreach (string line in script)
{
    Console.WriteLine("> " + line);
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string rest = line.Substring(w[0].Length).Trim();
    int N(int i) => int.Parse(w[i], CultureInfo.InvariantCulture);
    float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    switch (w[0])
    {
        case "rwf": break;                                   // RoundsWithFriends installed
        case "local": Host.Offline(N(1)); break;             // local N: an offline game of N players
        case "host": Host.Online(rest); break;               // host NAME: a room hosted here
        case "client": Host.Join(w[1], w[2] == "mod"); break;  // client NAME mod|nomod
        case "start": Host.StartGame(); break;
        case "hit": Host.Hit(N(1), N(2), F(w[3])); break;    // hit SHOOTER TARGET DAMAGE
        case "miss": Host.Miss(N(1)); break;                 // miss SHOOTER
        case "block": Host.Block(N(1), N(2)); break;         // block SHOOTER TARGET
        case "hurt": Host.Hurt(N(1), F(w[2])); break;        // hurt TARGET DAMAGE, from no player
        case "wait": Host.Wait(F(w[1])); break;              // wait SECONDS
        case "fight": Host.EndFight(); break;
        case "round": Host.EndRound(); break;
        case "end": Host.EndGame(); break;
        case "choose": Host.Choose(rest); break;             // choose CHOICE, in the victory menu
        case "menu":
            foreach (var c in Host.OpenMenu())
                Console.WriteLine($"  {c.Kind} \"{c.Label}\"" + (c.Kind is "toggle" or "slider" ? $" = {c.Value}" : ""));
            break;
        case "set": Host.Set(rest.Split('=')[0].Trim(), F(rest.Split('=')[1].Trim())); break;   // set LABEL = VALUE
        case "press": Host.Press(rest); break;               // press LABEL
        default: throw new InvalidDataException("Unknown event: " + line);
    }
}
