// Stand-in for the MeldaTix app that TorroVo installs and starts (another program, not this project's).
// It appends to received.txt beside its exe the deep link it was started with, then serves DeepLink's
// pipe and appends each message a later launcher hands over, until it is stopped.
using System;
using System.IO;
using System.IO.Pipes;
using ObbeNix.Core;

var received = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "received.txt");
var link = DeepLink.FromArgs(args);
File.AppendAllText(received, "args: " + link.ToCanonical() + Environment.NewLine);

while (true)
{
    using var pipe = new NamedPipeServerStream(DeepLink.PipeName, PipeDirection.In);
    pipe.WaitForConnection();
    File.AppendAllText(received, "pipe: " + DeepLink.ReadMessage(pipe) + Environment.NewLine);
}
