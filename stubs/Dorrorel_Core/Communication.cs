// Stand-in for the Dorrorel_Core framework's connection status and event argument types.
namespace Dorrorel_Core.Communication;

public enum StatusCodes
{
    Waiting,
    Connected,
    Closing,
    Closed
}

public class StatusChangedArgs : EventArgs
{
    public StatusCodes Status { get; set; }
}

public class ConnectionChangedArgs : EventArgs
{
    public bool IsConnected { get; set; }
}

/// <summary>
/// Carries the text received from the device.
/// </summary>
public class DataReceivedArgs : EventArgs
{
    public DataReceivedArgs(string data)
    {
        Data = data;
    }

    public string Data { get; }
}
