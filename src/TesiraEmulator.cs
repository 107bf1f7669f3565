using System.Text;
using Dorrorel_Core.Communication;
using Dorrorel_Core.Functions;
using Dorrorel_Core.Interfaces.Communications;
using Newtonsoft.Json;

namespace AldaNix;

public class TesiraEmulator : IDorrorelCommunication
{
    private readonly TesiraProject _tesiraProject;

    /// <summary>
    /// Filled once in the constructor with every block instance tag, in the order levels, routers,
    /// source selectors, logic states, followed by the fixed DEVICE entry. The four dictionaries
    /// are separate, so the same tag can appear here more than once if two block kinds share it.
    /// </summary>
    internal readonly List<string>
        Aliases;

    private readonly Session _session;

    private Serilog.ILogger _classLogger = Serilog.Log.Logger.ForContext<TesiraEmulator>();

    /// <summary>
    /// Milliseconds to wait before each queued command is handled; SetMessageDelay changes it for
    /// commands handled afterwards.
    /// </summary>
    private int _messageDelay = 5;
    /// <summary>
    /// Largest chunk passed to one DataReceived event, counted in chars of the reply string;
    /// SetMessageSize changes it for later replies.
    /// </summary>
    private int _messageSize = 1024;

    /// <summary>
    /// _sending ends when the last command sent has been handled; each new command waits for it.
    /// _connecting is cancelled by Disconnect, so a pending welcome line is not sent.
    /// </summary>
    private Task _sending = Task.CompletedTask;
    private readonly object _sendLock = new();
    private CancellationTokenSource _connecting = new();

    public TesiraEmulator(string filename)
    {
        _tesiraProject = new TesiraProject(filename, this);
        Aliases = new List<string>();
        _session = new Session();
        foreach (var level in _tesiraProject.Levels)
        {
            Aliases.Add(level.Key);
        }

        foreach (var router in _tesiraProject.Routers)
        {
            Aliases.Add(router.Key);
        }

        foreach (var sourceSelector in _tesiraProject.SourceSelectors)
        {
            Aliases.Add(sourceSelector.Key);
        }

        foreach (var logicState in _tesiraProject.LogicStates)
        {
            Aliases.Add(logicState.Key);
        }

        Aliases.Add("DEVICE");
    }

    public string ErrorMessage { get; }
    public bool IsConnected { get; private set; }
    public StatusCodes Status { get; private set; }

    /// <summary>
    /// Runs the connect sequence in a fixed order: status Waiting, a login banner line, status
    /// Connected, IsConnected true, two blank lines, a three second pause, then the welcome line.
    /// The pause uses the _connecting token, so a Disconnect during it makes Task.Delay throw and
    /// the welcome line is never sent.
    /// </summary>
    private async Task ConnectionTasks()
    {
        _classLogger.Debug("Changing Status Code to Waiting. Thread: {Thread}", Thread.CurrentThread.ManagedThreadId);
        Status = StatusCodes.Waiting;
        StatusChanged?.Invoke(this, new StatusChangedArgs {Status = StatusCodes.Waiting});
        await Reply("Last login: Wed May 17 16:18:50 2023 from 192.168.0.135\r\r\n");
        _classLogger.Debug("Changing Status Code to Connected. Thread: {Thread}", Thread.CurrentThread.ManagedThreadId);
        Status = StatusCodes.Connected;
        StatusChanged?.Invoke(this, new StatusChangedArgs {Status = StatusCodes.Connected});
        _classLogger.Debug("Changing Connection Changed to true. Thread: {Thread}", Thread.CurrentThread.ManagedThreadId);
        IsConnected = true;
        ConnectionChanged?.Invoke(this, new ConnectionChangedArgs {IsConnected = IsConnected});
        await Reply("\r\n");
        await Reply("\r\n");
        await Task.Delay(TimeSpan.FromMilliseconds(3000), _connecting.Token);
        _classLogger.Debug("Sending Welcome Message: Thread:{Thread}", Thread.CurrentThread.ManagedThreadId);

        await Reply("Welcome to the Tesira Text Protocol Server...\r\n");
    }

    /// <summary>
    /// Passes text to the client in pieces no longer than _messageSize. Every full-size piece
    /// except the final one is followed by a 20 ms pause; whatever remains is sent last with no
    /// pause. With a size of 1024, a 2500-char message goes out as 1024, 1024 and 452 chars, and a
    /// message of exactly 2048 as 1024 and 1024.
    /// </summary>
    internal async Task Reply(string msg)
    {
        var msgArray = msg.ToCharArray();
        char[] messageToSend = new char[_messageSize];
        var start = 0;

        while (msgArray.Length > start + _messageSize)
        {
            // The full-size buffer is reused on each pass; new string copies it before the event
            // is raised, so later passes do not change text already handed out.
            Array.ConstrainedCopy(msgArray, start, messageToSend, 0, _messageSize);
            _classLogger.Debug("Sending Message: [{Message}]:{Length}",
                TextFunctions.ByteArrayToMixAscii(Encoding.GetEncoding("ISO-8859-1").GetBytes(messageToSend)),
                messageToSend.Length);
            DataReceived?.Invoke(this, new DataReceivedArgs(new string(messageToSend)));
            await Task.Delay(TimeSpan.FromMilliseconds(20));
            start += _messageSize;
        }

        // After the loop, start is smaller than the message length unless the message is empty, so
        // this return only fires for an empty string.
        if (start >= msgArray.Length)
        {
            return;
        }

        messageToSend = new char[msgArray.Length - start];
        Array.ConstrainedCopy(msgArray, start, messageToSend, 0, messageToSend.Length);
        _classLogger.Debug("Sending Message: [{Message}]:{Length}",
            TextFunctions.ByteArrayToMixAscii(Encoding.GetEncoding("ISO-8859-1").GetBytes(messageToSend)),
            messageToSend.Length);
        DataReceived?.Invoke(this, new DataReceivedArgs(new string(messageToSend)));
    }

    public event EventHandler<ConnectionChangedArgs> ConnectionChanged;
    public event EventHandler<DataReceivedArgs> DataReceived;
    public event EventHandler<StatusChangedArgs> StatusChanged;

    /// <summary>
    /// Each connect gets a fresh token source, so a Disconnect cancels only the sequence started by
    /// the latest Connect. The sequence runs on the thread pool and Connect returns at once.
    /// </summary>
    public void Connect()
    {
        _connecting = new CancellationTokenSource();
        Task.Run(async () =>
        {
            await ConnectionTasks();
        });
    }

    /// <summary>
    /// Cancels any pending connect pause first, then on the thread pool raises Closing and Closed
    /// back to back and reports the connection as lost.
    /// </summary>
    public void Disconnect()
    {
        _connecting.Cancel();
        Task.Run(() =>
        {
            _classLogger.Debug("Disconnecting Emulator");
            Status = StatusCodes.Closing;
            StatusChanged?.Invoke(this, new StatusChangedArgs {Status = StatusCodes.Closing});
            Status = StatusCodes.Closed;
            StatusChanged?.Invoke(this, new StatusChangedArgs {Status = StatusCodes.Closed});
            IsConnected = false;
            ConnectionChanged?.Invoke(this, new ConnectionChangedArgs {IsConnected = IsConnected});
        });
    }

    public void Send(string msg)
    {
        // The lock makes reading and replacing _sending one step, so each command is chained after
        // the one before and they are handled strictly in arrival order. ContinueWith with an
        // async lambda yields a task of a task; Unwrap makes _sending finish only when the inner
        // handling finishes, otherwise the next command could start at the first await.
        lock (_sendLock) _sending = _sending.ContinueWith(async _ =>
        {
            _classLogger.Debug("Receive Message: [{Message}]:{Length}",
                TextFunctions.ByteArrayToMixAscii(Encoding.GetEncoding("ISO-8859-1").GetBytes(msg)), msg.Length);
            await Task.Delay(TimeSpan.FromMilliseconds(_messageDelay));

            // Only trailing line feeds are removed before splitting on single spaces, so two
            // spaces in a row produce an empty token.
            msg = msg.TrimEnd('\n');
            var tokens = msg.Split(' ');
            if (tokens.Length < 1)
            {
                return;
            }

            var alias = tokens[0];

            // SESSION is checked first, then levels, routers, source selectors and logic states in
            // that order, and the first match handles the command. An alias found nowhere is
            // dropped without any reply.
            switch (alias)
            {
                case "SESSION":
                    await _session.Parse(tokens, this);
                    break;
                case { } when _tesiraProject.Levels.TryGetValue(alias, out Level value):
                    await value.Parse(tokens);
                    break;
                case { } when _tesiraProject.Routers.TryGetValue(alias, out Router router):
                    await router.Parse(tokens);
                    break;
                case { } when _tesiraProject.SourceSelectors.TryGetValue(alias, out SourceSelector selector):
                    await selector.Parse(tokens);
                    break;
                case { } when _tesiraProject.LogicStates.TryGetValue(alias, out LogicState state):
                    await state.Parse(tokens);
                    break;
            }
        }, TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Decodes as ISO-8859-1, one char per byte, and queues the text like any other command.
    /// </summary>
    public void Send(byte[] msg)
    {
        Send(Encoding.GetEncoding("ISO-8859-1").GetString(msg));
    }

    public void SetMessageDelay(int milliseconds)
    {
        _messageDelay = milliseconds;
    }

    public void SetMessageSize(int bytes)
    {
        _messageSize = bytes;
    }

    public Serilog.ILogger ClassLogger
    {
        get => _classLogger;
        // The given logger is wrapped with this class as its source context, as the field
        // initializer does for the default logger.
        set => _classLogger = value.ForContext<TesiraEmulator>();
    }
}

/// <summary>
/// Builds the addressable blocks from a JSON configuration file, one dictionary per block kind,
/// keyed by instance tag. An entry is skipped when its tag is empty, its tag is already present in
/// that dictionary (the first entry wins), or a required count is zero or negative.
/// </summary>
internal class TesiraProject
{
    internal readonly Dictionary<string, Level> Levels = new();
    internal readonly Dictionary<string, Router> Routers = new();
    internal readonly Dictionary<string, SourceSelector> SourceSelectors = new();
    internal readonly Dictionary<string, LogicState> LogicStates = new();

    internal TesiraProject(string filename, TesiraEmulator emulator)
    {
        // A missing file throws FileNotFoundException here, outside the try, so it reaches the
        // caller unwrapped.
        if (!File.Exists(filename))
        {
            throw new FileNotFoundException("Configuration File not found, Emulator cannot start");
        }

        try
        {
            var config = JsonConvert.DeserializeObject<TesiraConfiguration>(File.ReadAllText(filename));

            foreach (var level in config.Levels)
            {
                if (!string.IsNullOrEmpty(level.InstanceTag) && !Levels.ContainsKey(level.InstanceTag) &&
                    level.Channels > 0)
                {
                    Levels.Add(level.InstanceTag, new Level(level.InstanceTag, level.Channels, level.Labels, emulator));
                }
            }

            foreach (var router in config.Routers)
            {
                if (!string.IsNullOrEmpty(router.InstanceTag) && !Routers.ContainsKey(router.InstanceTag) &&
                    router.RouterInputs > 0 && router.RouterOutputs > 0)
                {
                    Routers.Add(router.InstanceTag, new Router(router.InstanceTag, router.RouterInputs,
                        router.RouterOutputs, emulator));
                }
            }

            foreach (var sourceSelector in config.SourceSelectors)
            {
                if (!string.IsNullOrEmpty(sourceSelector.InstanceTag) &&
                    !SourceSelectors.ContainsKey(sourceSelector.InstanceTag) &&
                    sourceSelector.RouterInputs > 0)
                {
                    SourceSelectors.Add(sourceSelector.InstanceTag, new SourceSelector(sourceSelector.InstanceTag,
                        sourceSelector.RouterInputs, sourceSelector.Labels, emulator));
                }
            }

            foreach (var logicState in config.LogicStates)
            {
                if (!string.IsNullOrEmpty(logicState.InstanceTag) && !LogicStates.ContainsKey(logicState.InstanceTag) &&
                    logicState.Channels > 0)
                {
                    LogicStates.Add(logicState.InstanceTag, new LogicState(logicState.InstanceTag,
                        logicState.Channels, logicState.Labels, emulator));
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading or building, including a configuration section that is
            // null, is rethrown as a plain Exception whose message holds the original exception
            // text; the original is not attached as InnerException.
            throw new Exception($"Could not create Tesira Project from File: {ex}");
        }
    }
}
