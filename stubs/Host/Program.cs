// Runs the example host: dotnet run --project stubs/Host -- <script> [save folder]
var host = new Host(args.Length > 1 ? args[1] : null);
foreach (var line in File.ReadLines(args[0]))
{
    if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith('#')) Console.WriteLine("> " + line);
    host.Do(line);
}
