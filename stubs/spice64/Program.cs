// Plain stand-in for the game with its TickerHook WebSocket, which cannot run here. It serves
// ws://localhost:10573 and sends each client the lines of a ticker file, one text message a line,
// then closes the connection normally. Usage: spice64 TICKER_FILE [PAUSE_MS]
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Spice64
{
    internal class Program
    {
        private static async Task Main(string[] args)
        {
            var lines = File.ReadAllLines(args[0]);
            var pause = args.Length > 1 ? int.Parse(args[1]) : 1000;

            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:10573/");
            listener.Start();
            Console.WriteLine($"Serving {lines.Length} ticker lines on ws://localhost:10573");

            while (true)
            {
                var context = await listener.GetContextAsync();
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }

                try
                {
                    var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                    Console.WriteLine("Client connected.");
                    for (var i = 0; i < lines.Length; i++)
                    {
                        if (i > 0)
                        {
                            await Task.Delay(pause);
                        }
                        await socket.SendAsync(Encoding.UTF8.GetBytes(lines[i]), WebSocketMessageType.Text, true, CancellationToken.None);
                    }

                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "End of ticker", CancellationToken.None);
                    // The program does not answer the close frame: wait a little for its answer
                    // or for the connection to end, then drop it.
                    try
                    {
                        await socket.ReceiveAsync(new byte[1024], new CancellationTokenSource(5000).Token);
                    }
                    catch (Exception)
                    {
                    }
                    socket.Dispose();
                    Console.WriteLine("Ticker sent, connection closed.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Client lost: " + ex.Message);
                }
            }
        }
    }
}
