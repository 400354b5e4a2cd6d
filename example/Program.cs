// Runs one job of the library per command and prints what it returns as indented JSON.
using System.Text.Json;
using norroVex;

var json = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };
var scanner = new Scanner();
// Minimum length of args for each command, counting the command word itself: "challenge" needs the
// command, modDir and salt, so 3. Optional arguments are not counted.
var minArgs = new Dictionary<string, int>
{
    ["scan"] = 2, ["challenge"] = 3, ["watch"] = 3, ["manifest"] = 2, ["game"] = 1, ["capture"] = 2,
    ["settings"] = 1, ["login"] = 2, ["token"] = 1, ["logout"] = 1,
};
// Prints usage and exits with code 1 on no arguments, an unknown command or too few arguments.
// "settings" with a key but no value is also rejected, since it may only list the values or set
// one.
if (args.Length == 0 || !minArgs.TryGetValue(args[0], out var min) || args.Length < min || args is ["settings", _])
    return Usage();
string Opt(int i, string fallback) => args.Length > i ? args[i] : fallback;
void Print(object? value) => Console.WriteLine(JsonSerializer.Serialize(value, json));

switch (args[0])
{
    // maxFiles defaults to 0, which the scanner tests show returns every file, and int.Parse
    // throws on a non-numeric value.
    case "scan": Print(scanner.Scan(args[1], int.Parse(Opt(2, "0")), Opt(3, "hl2mp"))); break;
    case "challenge":
        // Reads all of stdin as one JSON array. The case-insensitive options let lowercase "path",
        // "offset" and "length" fill the model, and a literal null becomes an empty list.
        var challenges = JsonSerializer.Deserialize<List<Challenge>>(Console.In.ReadToEnd(), json) ?? new();
        Print(scanner.AnswerChallenges(args[1], args[2], challenges, Opt(3, "hl2mp")));
        break;
    case "watch": Print(scanner.WatchRuntime(args[1], int.Parse(args[2]))); break;
    case "manifest": Print(scanner.Manifest(args[1], Opt(2, ""))); break;
    case "game": Print(ScreenCapture.IsGameRunning()); break;
    case "capture":
        var captured = ScreenCapture.TryCaptureGameRegion(out var jpeg);
        if (captured) File.WriteAllBytes(args[1], jpeg);
        // The byte count is printed even on failure, when the tests show jpeg is empty.
        Print(new { captured, bytes = jpeg.Length });
        break;
    case "settings":
        if (args.Length > 2)
        {
            switch (args[1])
            {
                case "ServerUrl": Settings.ServerUrl = args[2]; break;
                case "GameDir": Settings.GameDir = args[2]; break;
                case "ConsentVersion": Settings.ConsentVersion = args[2]; break;
                // An unknown key prints usage and returns 1 before any value is shown.
                default: return Usage();
            }
        }
        Print(new { Settings.ServerUrl, Settings.GameDir, Settings.ConsentVersion });
        break;
    case "login": Settings.SaveToken(args[1]); Print(true); break;
    case "token": Print(Settings.LoadToken()); break;
    case "logout": Settings.ClearToken(); Print(true); break;
}
return 0;

int Usage()
{
    Console.Error.WriteLine("""
        usage: example scan <modDir> [maxFiles] [label]
               example challenge <modDir> <salt> [label]   (JSON array of {"path","offset","length"} on stdin)
               example watch <gameDir> <seconds>
               example manifest <gameDir> [scopeSub]
               example game
               example capture <out.jpg>
               example settings [ServerUrl|GameDir|ConsentVersion <value>]
               example login <token> | token | logout
        """);
    return 1;
}
