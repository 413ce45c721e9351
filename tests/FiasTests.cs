/*
 * Runs the FIAS link (InterfaceProcessor) against a loopback PMS played by the nested Pms class,
 * which frames records between STX and ETX and splits the bytes it receives back into records. The
 * first test walks through a whole session: the link start, the link description, a check-in
 * reaching Fias.Current.Bookings, silence during a database swap, LE on cancel and a timestamp in
 * the GRMS file, then reconnects that ask for the database. The second checks that the link keeps
 * retrying with nobody listening and still returns on Cancel. The third queues bookings through
 * the link and then has ServerManagerProcessor write them into room value items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRARETIA.PEP;
using Ews.Common;
using FiasProtocol;
using Mongoose.Common;
using Mongoose.Ews.Server.Data;
using SmartConnector.Utilities.EwsServer;
using Xunit;

namespace SmartConnector.Tests
{
    /// <summary>
    /// The link's state is one for the process, so these tests share one class and run in turn.
    /// </summary>
    public class FiasTests
    {
        /// <summary>
        /// Upper bound for every blocking step: accept, socket receive, spin waits and task waits.
        /// A step that takes longer fails its assertion or throws instead of hanging the run.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        /// <summary>
        /// The test's own PMS on loopback.
        /// </summary>
        private sealed class Pms : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system pick a free port, which Port reads back for Link.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private Socket _socket;
            /// <summary>
            /// Bytes read but not yet returned as records. One Receive can hold part of a record or
            /// several records, so the leftover carries into the next Read.
            /// </summary>
            private string _received = "";

            public Pms() => _listener.Start();

            public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

            /// <summary>
            /// Fails if the link does not connect within Wait. It clears the buffer so nothing from
            /// an earlier connection is parsed, and sets a receive timeout so a silent link throws
            /// instead of blocking.
            /// </summary>
            public void Accept()
            {
                var accept = _listener.AcceptSocketAsync();
                Assert.True(accept.Wait(Wait));
                _socket = accept.Result;
                _received = "";
                _socket.ReceiveTimeout = (int)Wait.TotalMilliseconds;
            }

            public void Send(string record) => _socket.Send(Encoding.ASCII.GetBytes($"\x02{record}\x03"));

            /// <summary>
            /// The next record's text between STX and ETX.
            /// </summary>
            public string Read()
            {
                // Keeps receiving until an ETX is buffered. A count of 0 means the link closed the
                // socket, which fails the test.
                int end;
                while ((end = _received.IndexOf('\x03')) < 0)
                {
                    var buffer = new byte[4096];
                    var count = _socket.Receive(buffer);
                    Assert.NotEqual(0, count);
                    _received += Encoding.ASCII.GetString(buffer, 0, count);
                }
                // Skips the first character, taken as STX, and the ETX. For example,
                // "\x02LS|DA261213|\x03GI|" yields "LS|DA261213|" and leaves "GI|" buffered.
                var record = _received.Substring(1, end - 1);
                _received = _received.Substring(end + 1);
                return record;
            }

            public string ReadUntil(string type)
            {
                string record;
                // Drops records until one of the wanted type arrives. Matching type + "|" keeps a
                // longer type with the same prefix from matching. If the record never comes, the
                // receive timeout throws.
                while (!(record = Read()).StartsWith(type + "|")) { }
                return record;
            }

            /// <summary>
            /// The records already received, without waiting for more.
            /// </summary>
            public List<string> Received()
            {
                var records = new List<string>();
                // Stops once the socket has no unread bytes and the buffer holds no complete
                // record. A record arriving later is left for the next call.
                while (_socket.Available > 0 || _received.Contains('\x03'))
                    records.Add(Read());
                return records;
            }

            public void Dispose()
            {
                // The socket is null when Accept never ran.
                _socket?.Dispose();
                _listener.Stop();
            }
        }

        private static InterfaceProcessor Link(int port, string grmsFile) =>
            new InterfaceProcessor { PortNumber = port, PmsAddress = "127.0.0.1", PmsConnectionRetryInterval = 1, GrmsFilePath = grmsFile };

        /// <summary>
        /// Gives each test its own GRMS file in the temp folder, which the test deletes at its end.
        /// </summary>
        private static string NewGrmsFile() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".grms");

        [Fact]
        public void LinkExchangesRecordsKeepsBookingsAndEndsWithLe()
        {
            // Taken before the link starts, so the time the link writes into the GRMS file can be
            // bounded on both sides.
            var start = DateTime.Now;
            var grmsFile = NewGrmsFile();
            using var pms = new Pms();
            var link = Link(pms.Port, grmsFile);
            var run = Task.Run(link.Execute);
            pms.Accept();
            Assert.StartsWith("LS|DA", pms.Read());

            // After the PMS answers with LS, the link is expected to send LD, then these three LR
            // records and LA in this order. Only the type of LA is compared.
            pms.Send("LS|DA261213|TI100000|");
            pms.ReadUntil("LD");
            Assert.Equal(new[] { "LR|RIGI|FLRNGN|", "LR|RIGO|FLRN|", "LR|RIGC|FLRNROGN|", "LA" }, new[] { pms.Read(), pms.Read(), pms.Read(), pms.Read().Substring(0, 2) });

            // Set before the GI is sent. The GI is then expected in Bookings, with fields keyed by
            // their two-letter codes: RN101 gives Fields["RN"] == "101".
            Fias.Current.IsPepExtension = true;
            pms.Send("GI|RN101|GNSmith|");
            FiasRecord booking = null;
            Assert.True(SpinWait.SpinUntil(() => Fias.Current.Bookings.TryDequeue(out booking), Wait));
            Assert.Equal(("GI", "101", "Smith"), (booking.Type, booking.Fields["RN"], booking.Fields["GN"]));

            // No heartbeat while the PMS swaps its database.
            pms.Send("DS|");
            // Once the flag is set, records already sent are drained. The 4 s window then has to
            // stay empty, so no record may be sent while the swap lasts.
            Assert.True(SpinWait.SpinUntil(() => Fias.Current.DatabaseSwapFlag, Wait));
            pms.Received();
            Thread.Sleep(4000);
            Assert.Empty(pms.Received());
            pms.Send("DE|");
            pms.ReadUntil("LA");

            // Cancel is expected to make the link send LE, let Execute return, and leave the GRMS
            // file holding a time between start and now.
            link.Cancel();
            pms.ReadUntil("LE");
            Assert.True(run.Wait(Wait));
            Assert.InRange(DateTime.Parse(File.ReadAllText(grmsFile)), start, DateTime.Now);

            // The next link asks for the database it may have missed, also after the PMS ends a link.
            link = Link(pms.Port, grmsFile);
            run = Task.Run(link.Execute);
            // Two passes: each accepts a connection, expects LS then DR, and ends the link from
            // the PMS side with LE. The second pass proves the link reconnects after that and asks
            // again.
            for (var i = 0; i < 2; i++)
            {
                pms.Accept();
                Assert.Equal(new[] { "LS", "DR" }, new[] { pms.Read().Substring(0, 2), pms.Read().Substring(0, 2) });
                pms.Send("LE|");
            }
            link.Cancel();
            Assert.True(run.Wait(Wait));
            File.Delete(grmsFile);
        }

        [Fact]
        public void LinkRetriesWithoutPmsAndReturnsOnCancel()
        {
            // Takes a free port and stops listening, so every connection attempt on it fails.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var grmsFile = NewGrmsFile();
            var link = Link(port, grmsFile);

            var run = Task.Run(link.Execute);
            // Still running after 1.5 s means Execute keeps retrying rather than returning on a
            // failed connect.
            Thread.Sleep(1500);
            Assert.False(run.IsCompleted);
            link.Cancel();

            Assert.True(run.Wait(Wait));
            Assert.Empty(run.Result);
            Assert.False(Fias.Current.ConnectionAlive);
            File.Delete(grmsFile);
        }

        [Fact]
        public void ServerManagerWritesBookingsToRooms()
        {
            var name = Guid.NewGuid().ToString();
            var adapter = EwsServerDataAdapter.CreateServer(name, "http://localhost:1/ews", "Default", "admin", "secret");
            // A disconnected subscription is added first. The first Execute is expected to remove
            // it, start the server and apply the address and realm from the settings.
            adapter.AddSubscription(EwsSubscriptionStatusEnum.Disconnected);
            var settings = new SmartConnectorEwsServerSettings { ServerName = name, ServerAddress = "http://localhost:2/ews", Realm = "Hotel", Username = "admin", Password = "secret" };
            var serverManager = new ServerManagerProcessor { SmartConnectorEwsServerSettings = settings };

            Assert.Empty(serverManager.Execute());
            Assert.True(adapter.Server.IsRunning);
            Assert.Equal(("http://localhost:2/ews", "Hotel"), (adapter.Server.Address, adapter.Server.Realm));
            Assert.Empty(adapter.Subscriptions);

            using var pms = new Pms();
            var grmsFile = NewGrmsFile();
            var link = Link(pms.Port, grmsFile);
            var run = Task.Run(link.Execute);
            pms.Accept();
            // Room 101 checks in and out, 102 checks in Jones, and GC moves room 102 to 103. So
            // 101 and 102 end up (false, "") and 103 ends up (true, "Jones").
            foreach (var booking in new[] { "GI|RN101|GNSmith|", "GI|RN102|GNJones|", "GO|RN101|", "GC|RN103|RO102|" })
                pms.Send(booking);
            Assert.True(SpinWait.SpinUntil(() => Fias.Current.Bookings.Count == 4, Wait));
            // The link is cancelled before the second Execute, so the bookings come from the queue
            // in Fias.Current and not from the socket.
            link.Cancel();
            Assert.True(run.Wait(Wait));
            File.Delete(grmsFile);

            Assert.Empty(serverManager.Execute());
            // Groups each room's value items by their "Room{n}/" alternate id prefix, in the order
            // ValueItems lists them.
            var rooms = new[] { "101", "102", "103" }.Select(x => adapter.ValueItems.Where(v => v.AlternateId.StartsWith($"Room{x}/")).Select(v => v.Value));
            Assert.Equal(new[] { new object[] { false, "" }, new object[] { false, "" }, new object[] { true, "Jones" } }, rooms);

            settings.Password = "wrong";
            var prompt = Assert.Single(new ServerManagerProcessor { SmartConnectorEwsServerSettings = settings }.Execute());
            Assert.Equal(PromptSeverity.MayNotContinue, prompt.Severity);
        }
    }
}
