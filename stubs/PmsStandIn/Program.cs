// Stand-in for the hotel PMS, which is not to be had here: listens on 127.0.0.1 at the given port,
// prints each FIAS record it receives, sends LS on connect, sends each line of the given bookings
// file framed as a record once the link description (LD) arrives, and closes on LE.
// Usage: PmsStandIn <port> <bookings file>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"PMS stand-in listening on {listener.LocalEndpoint}");
using var client = listener.AcceptTcpClient();
var stream = client.GetStream();
void Send(string record)
{
    Console.WriteLine($"sent     {record}");
    stream.Write(Encoding.ASCII.GetBytes($"\x02{record}\x03"));
}

Send($"LS|DA{DateTime.Now:yyMMdd}|TI{DateTime.Now:HHmmss}|");
var received = "";
var buffer = new byte[4096];
int count;
while ((count = stream.Read(buffer)) > 0)
{
    received += Encoding.ASCII.GetString(buffer, 0, count);
    int end;
    while ((end = received.IndexOf('\x03')) >= 0)
    {
        var record = received.Substring(0, end).TrimStart('\x02');
        received = received.Substring(end + 1);
        Console.WriteLine($"received {record}");
        if (record.StartsWith("LD|"))
            foreach (var line in File.ReadAllLines(args[1]))
                Send(line);
        if (record.StartsWith("LE|"))
            return;
    }
}
