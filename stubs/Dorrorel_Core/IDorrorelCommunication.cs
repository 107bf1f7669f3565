// Stand-in for the Dorrorel_Core framework's communication interface: only the members that
// TesiraEmulator implements for its client.
using Dorrorel_Core.Communication;

namespace Dorrorel_Core.Interfaces.Communications;

public interface IDorrorelCommunication
{
    string ErrorMessage { get; }
    bool IsConnected { get; }
    StatusCodes Status { get; }

    event EventHandler<ConnectionChangedArgs> ConnectionChanged;
    event EventHandler<DataReceivedArgs> DataReceived;
    event EventHandler<StatusChangedArgs> StatusChanged;

    void Connect();
    void Disconnect();
    void Send(string msg);
    void Send(byte[] msg);
}
