/*
 * Runs a WebSocket server on localhost that pushes JSON stat snapshots to every connected client.
 * Start opens an HttpListener and a background accept loop. Each upgrade request gets its own
 * thread running HandleClient, which adds the socket to the shared _clients list, triggers one
 * broadcast, and then reads only to notice a close. BroadcastStats serializes once and sends the
 * bytes to a copy of the list. _lock guards the list, and _sendLock keeps broadcasts from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Celeste.Mod;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.VanillaStats
{
    public static class StatsServer
    {
        /// <summary>
        /// Null until Start runs, and ListenLoop dereferences it with !, so Start must come before
        /// the thread uses it.
        /// </summary>
        private static HttpListener? _listener;
        private static Thread? _thread;
        /// <summary>
        /// Shared by handler threads, broadcasts and Stop, and every read or write of it happens
        /// under _lock.
        /// </summary>
        private static readonly List<WebSocket> _clients = new();
        private static readonly object _lock = new();
        /// <summary>
        /// One broadcast sends at a time, because a WebSocket allows only one send in flight.
        /// </summary>
        private static readonly SemaphoreSlim _sendLock = new(1, 1);
        /// <summary>
        /// ListenLoop checks this only between requests, so clearing it alone does not end a
        /// GetContext call that is still blocked.
        /// </summary>
        private static bool _running = false;

        /// <summary>
        /// Starts the listener before the thread, so the first GetContext call has a running
        /// listener to wait on.
        /// </summary>
        public static void Start(int port = 4526)
        {
            _running = true;
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();

            // A background thread does not keep the process alive.
            _thread = new Thread(ListenLoop) { IsBackground = true };
            _thread.Start();
            Logger.Log(LogLevel.Info, "VanillaStatsMod", $"WebSocket server start on ws://localhost:{port}");
        }

        private static void ListenLoop()
        {
            while (_running)
            {
                try
                {
                    var context = _listener!.GetContext();
                    if (context.Request.IsWebSocketRequest)
                    {
                        // Each connection gets its own thread, so a client that stays open never
                        // blocks the accept loop.
                        var wsThread = new Thread(() => HandleClient(context)) { IsBackground = true };
                        wsThread.Start();
                    }
                    else
                    {
                        // Plain HTTP requests are refused with 400 and closed at once.
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException)
                {
                    // An HttpListenerException ends the loop for good.
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors are logged, and the loop keeps accepting.
                    Logger.Log(LogLevel.Warn, "VanillaStatsMod", $"Error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Accepts the handshake with no subprotocol (null). Registration comes before the
        /// broadcast, so the new client is included in the snapshot, and so is every other client.
        /// </summary>
        private static async void HandleClient(HttpListenerContext context)
        {
            WebSocket? ws = null;
            try
            {
                var wsContext = await context.AcceptWebSocketAsync(null);
                ws = wsContext.WebSocket;
                lock (_lock) _clients.Add(ws);
                Logger.Log(LogLevel.Info, "VanillaStatsMod", "New client connected");
                VanillaStatsModule.BroadcastStats();
                // Incoming data is discarded and is read only to spot a Close frame. A message
                // longer than 256 bytes simply takes several reads.
                byte[] buffer = new byte[256];
                while (ws.State == WebSocketState.Open)
                {
                    
                    var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // After CloseAsync the state is no longer Open, so the loop ends and the
                        // finally block runs.
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Close Message received", CancellationToken.None);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warn, "VanillaStatsMod", $"Client disconnected : {ex.Message}");
            }
            finally
            {
                // The socket leaves the list before it is disposed. A broadcast that copied the
                // list earlier may still hold it, and that broadcast's State check and catch cover
                // this case.
                if (ws != null)
                {
                    lock (_lock) _clients.Remove(ws);
                    ws.Dispose();
                }
                Logger.Log(LogLevel.Info, "VanillaStatsMod", "Client removed");
            }
        }

        /// <summary>
        /// Serializes once and sends the same bytes to every client. The list is copied under _lock
        /// so that the sends run without holding it.
        /// </summary>
        public static async void BroadcastStats(CurrentMapStats stats)
        {
            string json = JsonSerializer.Serialize(stats);
            byte[] data = Encoding.UTF8.GetBytes(json);
            ArraySegment<byte> segment = new(data);

            List<WebSocket> clientsCopy;
            lock (_lock)
            {
                clientsCopy = _clients.ToList();
            }

            // Concurrent broadcasts queue here and each one sends to all clients in turn.
            await _sendLock.WaitAsync();
            foreach (var client in clientsCopy)
            {
                try
                {
                    // Sockets that are no longer Open are skipped. A failed send is logged, and
                    // the remaining clients are still served.
                    if (client.State == WebSocketState.Open)
                        await client.SendAsync(segment, WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.Warn, "VanillaStatsMod", $"Error on client broadcast: {ex.Message}");
                }
            }
            _sendLock.Release();
        }

        /// <summary>
        /// Stops the listener and disposes and clears every registered socket under _lock.
        /// </summary>
        public static void Stop()
        {
            _running = false;
            _listener?.Stop();

            lock (_lock)
            {
                foreach (var client in _clients)
                    client.Dispose();
                _clients.Clear();
            }

            Logger.Log(LogLevel.Info, "VanillaStatsMod", "Server stopped");
        }
    }
}
