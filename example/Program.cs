using AldaNix;
using Serilog;
using Serilog.Events;

// A controlling client: each line typed is sent to the emulator, and its replies are printed.
var path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "TesiraConfiguration.json");
var emulator = new TesiraEmulator(path);
emulator.ClassLogger = new LoggerConfiguration().MinimumLevel.Debug()
    .WriteTo.Console(standardErrorFromLevel: LogEventLevel.Verbose).CreateLogger();
emulator.StatusChanged += (_, e) => Console.WriteLine($"[status] {e.Status}");
emulator.ConnectionChanged += (_, e) => Console.WriteLine($"[connected] {e.IsConnected}");
emulator.DataReceived += (_, e) => Console.Write(e.Data);

emulator.Connect();
while (Console.ReadLine() is { } line)
{
    emulator.Send(line + "\n");
    await Task.Delay(200);
}

emulator.Disconnect();
await Task.Delay(500);
