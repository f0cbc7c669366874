using System.Net;
using System.Net.Sockets;
using System.Text;
using Lib.NetworkEngine.Tcp;

// A share service on 127.0.0.1 and one client: each argument goes from the client to the service and back.
var finder = new TcpListener(IPAddress.Loopback, 0);
// Port 0 lets the OS pick a free port. Stopping the listener frees that port so the service can
// bind it.
finder.Start();
int port = ((IPEndPoint)finder.LocalEndpoint).Port;
finder.Stop();

// One signal per echoed argument. With no arguments the count starts at zero and Wait returns true
// at once.
using var echoed = new CountdownEvent(args.Length);
using var service = new TcpShareService(IPAddress.Loopback, port, "ExampleService.log");
service.ReceiveMessage = data =>
{
    string text = Encoding.UTF8.GetString(data.Buffer, 0, data.RealLength);
    Console.WriteLine($"service received \"{text}\" from client {data.RemoteIp}");
    service.SendMsg(Encoding.UTF8.GetBytes(text), "echo", data.RemoteIp);
};

using var client = new TcpShareClient(IPAddress.Loopback, port, "ExampleClient.log");
client.ReceiveMessage = data =>
{
    Console.WriteLine($"client received \"{Encoding.UTF8.GetString(data.Buffer, 0, data.RealLength)}\" from service {data.RemoteIp}");
    echoed.Signal();
};

if (!SpinWait.SpinUntil(() => client.IsConnected, 5000))
{
    Console.WriteLine($"the client could not connect to 127.0.0.1:{port}");
    return 1;
}
foreach (string arg in args)
{
    client.SendMsg(Encoding.UTF8.GetBytes(arg));
}
// Gives every echo up to five seconds to arrive. A shortfall makes the exit code 1.
bool allBack = echoed.Wait(5000);
Console.WriteLine(allBack ? "done" : "not every message came back");
return allBack ? 0 : 1;
