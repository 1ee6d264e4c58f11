// Starts the module as AMP does: creates ModuleMain with the host's services, then passes typed commands to the application.
using System;
using ModuleShared;
using TheForestModule;

// With no argument the serializer has no file, so every setting keeps its default.
var module = new ModuleMain(new ConsoleLogger(), new FileConfigSerializer(args.Length > 0 ? args[0] : null), SupportedOS.Linux, null, new FeatureManager());
module.Init(out IApplicationWrapper app, out _);
module.PostInit();
// Counts the console entries already printed, so each console command prints only those added
// since the last one.
int shown = 0;
string line;
// Reading stops at end of input or at quit; a blank line trims to empty and falls to the empty
// case.
while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
{
    // At most two parts, so write keeps its spaces: "write say hi" sends the text "say hi".
    string[] command = line.Split(' ', 2);
    try
    {
        switch (command[0])
        {
            case "start": Console.WriteLine(app.Start()); break;
            case "stop": app.Stop(); break;
            case "restart": app.Restart(); break;
            case "kill": app.Kill(); break;
            case "update": app.Update(); break;
            // A cast to an interface the app lacks throws, and the catch below prints the error.
            case "write": ((IHasWriteableConsole)app).WriteLine(command.Length > 1 ? command[1] : ""); break;
            case "console":
                ConsoleEntry[] entries = ((IHasReadableConsole)app).GetConsoleEntries();
                for (; shown < entries.Length; shown++) Console.WriteLine($"{entries[shown].Source}: {entries[shown].Contents}");
                break;
            case "status":
                IHasSimpleUserList users = (IHasSimpleUserList)app;
                Console.WriteLine($"{app.State}, players {users.Users.Count}/{users.MaxUsers}");
                break;
            case "": break;
            default: Console.WriteLine($"Unknown command: {command[0]}"); break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Error: {ex.Message}");
    }
}
// Runs after quit or end of input.
app.Kill();
