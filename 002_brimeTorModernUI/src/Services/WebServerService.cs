/*
 * Runs a small local ASP.NET Core web server that serves a self-contained timer page at /chrono
 * and pushes the app's meeting timer state to browsers over a WebSocket at /ws. StartAsync builds
 * and starts a host on the first port, counting up from startPort to 8100, that binds, and records
 * that port in ActivePort. StopAsync shuts the host down, and that ends every open /ws connection.
 * Callers push state through BroadcastState, which serializes it to JSON, keeps it as the latest
 * snapshot and starts a send to each open socket without waiting. A newly connected client first
 * gets that snapshot, so it shows the current state before the next broadcast arrives. The page
 * rebuilds its whole view from each message and reconnects by itself after a drop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace brimeTor.Modern.UI.Services
{
    /// <summary>
    /// Holds at most one running host in _app, plus the registry of connected WebSocket clients.
    /// StartAsync has to succeed before any client can connect. BroadcastState can be called at any
    /// time: with no host or no clients it only updates the cached snapshot, which the next client
    /// to connect receives first.
    /// </summary>
    public class WebServerService
    {
        /// <summary>
        /// The running host. It is null before StartAsync succeeds, between failed bind attempts
        /// and after StopAsync, and StopAsync reads null as "nothing to stop".
        /// </summary>
        private WebApplication? _app;
        /// <summary>
        /// Connected clients, keyed by a Guid made for each connection. The /ws handler adds its
        /// socket on accept and removes it in its finally block, while BroadcastState reads the
        /// collection from the caller's thread, so several threads can touch it at once.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, WebSocket> _sockets = new();
        
        // Last broadcasted state to send to new connecting clients
        private string _lastBroadcastState = "{}";

        /// <summary>
        /// The port the host actually bound. It is set only after a successful start and reset to 0
        /// by StopAsync, and it differs from the requested start port when lower ports were taken.
        /// </summary>
        public int ActivePort { get; private set; }

        /// <summary>
        /// Tries one port after another, from startPort up to 8100 inclusive, and builds a new host
        /// for each attempt. It returns as soon as one host starts. Example: with the default 8080,
        /// if 8080 and 8081 are taken, the third attempt binds 8082 and ActivePort becomes 8082. A
        /// startPort above 8100 skips the loop and throws at once. Exceptions other than
        /// IOException or SocketException leave the method without trying more ports.
        /// </summary>
        public async Task StartAsync(int startPort = 8080)
        {
            // The candidate port, raised by one after each bind failure.
            int port = startPort;
            // Set to true only after the host has started. Together with the 8100 bound, it ends
            // the loop.
            bool started = false;

            // 8100 is the last port tried, so starting from the default 8080 gives at most 21
            // attempts.
            while (!started && port <= 8100)
            {
                // Each pass is a complete build-and-start attempt. Only the two exception types
                // filtered below mean "try the next port".
                try
                {
                    // A new builder on every pass, because the port goes into the Kestrel options
                    // at build time, so each port needs its own host.
                    var builder = WebApplication.CreateBuilder();
                    builder.WebHost.ConfigureKestrel(options =>
                    {
                        // Listens on every network interface, not only loopback, so other devices
                        // on the network can open /chrono. The page then builds its WebSocket URL
                        // from the host it was loaded from.
                        options.ListenAnyIP(port);
                    });

                    // Building does not claim the port yet. The bind happens in StartAsync below,
                    // and that is where a taken port makes the attempt fail.
                    _app = builder.Build();
                    // Puts the WebSocket middleware in the pipeline ahead of the endpoints mapped
                    // below, so requests to /ws can be upgraded.
                    _app.UseWebSockets();

                    // 1. Static Html serving from an inline string
                    _app.MapGet("/chrono", async context =>
                    {
                        // Names UTF-8 explicitly because the page text holds non-ASCII characters
                        // (accented letters, an emoji, arrow and check symbols), and WriteAsync
                        // writes UTF-8. Once loaded, the page opens a WebSocket to /ws on the same
                        // host, using wss when it was loaded over https. It treats every message
                        // as the complete state and redraws from it. When the socket closes, the
                        // page shows a disconnected status, drops the overtime styling and calls
                        // connect again after 2 seconds. On an error it closes the socket, which
                        // leads into that same retry.
                        context.Response.ContentType = "text/html; charset=utf-8";
                        // The page has two panels, the live timer and the parts checklist, which
                        // sit side by side on a track twice the viewport wide; moving to panel 1
                        // shifts the track by 50%. A swipe changes panel only if its horizontal
                        // travel is more than 55 pixels and at least 1.5 times its vertical
                        // travel. Example: dx −80 and dy 20 go to the checklist; dx −80 and dy 60
                        // are ignored. The projection bar draws elapsed up to projElapsedPercent,
                        // then a residual up to projProjectedPercent, which is raised to the
                        // elapsed value if lower. So 40 and 90 give a residual from 40% that is
                        // 50% wide.
                        await context.Response.WriteAsync(GetChronoHtmlPage());
                    });

                    // 2. WebSocket communication endpoint
                    _app.Map("/ws", async context =>
                    {
                        // Only upgrade requests are handled here. The connection lasts for as long
                        // as this handler keeps awaiting, so the handler returns only when the
                        // client leaves or the host stops.
                        if (context.WebSockets.IsWebSocketRequest)
                        {
                            // The using declaration disposes the socket when the handler returns,
                            // and that happens after the finally block below has removed and
                            // closed it.
                            using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
                            // A new key for each connection, so the finally block removes exactly
                            // this connection's entry while other clients come and go.
                            var socketId = Guid.NewGuid();
                            // Registered before the snapshot below is sent, so every broadcast
                            // from here on includes this socket. If nothing has been broadcast
                            // yet, that snapshot is "{}". Every field is then undefined on the
                            // page: it hides both top bars, shows 00:00 and --:--, hides the part
                            // badge and lists no parts.
                            _sockets.TryAdd(socketId, webSocket);

                            // Send current state to new client
                            await SendToSocketAsync(webSocket, _lastBroadcastState);

                            // Only the receive loop sits in this try. The bare catch swallows its
                            // failures, and the finally runs on every exit: a normal close, a
                            // dropped connection or the host stopping.
                            try
                            {
                                // Resolved from this request's service provider. The lifetime
                                // service is a host-wide singleton, so every connection on this
                                // host waits on the same stopping token.
                                var stopping = context.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
                                // A 4 KB receive buffer. Incoming data is read only so that a
                                // close can be noticed; a longer message just takes several reads,
                                // and its content is thrown away.
                                var buffer = new byte[1024 * 4];
                                // Runs while the socket is Open. Once the client's Close frame has
                                // been read the state leaves Open, so the loop would end even
                                // without the break below.
                                while (webSocket.State == WebSocketState.Open)
                                {
                                    // This waits until the client sends something, closes, or the
                                    // connection fails, or until the host stops, so StopAsync ends
                                    // open connections at once. A dropped or cancelled connection
                                    // throws, and the catch below swallows it.
                                    var result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), stopping);
                                    // Text and binary messages are ignored. The page never calls
                                    // send, so in practice this loop only waits for a close, a
                                    // failure or shutdown.
                                    if (result.MessageType == WebSocketMessageType.Close)
                                    {
                                        // Leaves the loop with the socket in CloseReceived. The
                                        // finally block answers that with its own close frame,
                                        // which completes the closing handshake.
                                        break;
                                    }
                                }
                            }
                            catch { /* Ignore connection drops */ }
                            finally
                            {
                                // Unregistered before closing, so broadcasts that start after this
                                // point no longer pick up the socket.
                                _sockets.TryRemove(socketId, out _);
                                // A socket that is already Closed or Aborted cannot send a close
                                // frame. Any other state, such as CloseReceived after the client's
                                // Close, gets a normal closure.
                                if (webSocket.State != WebSocketState.Closed && webSocket.State != WebSocketState.Aborted)
                                {
                                    // Uses CancellationToken.None so that the close does not
                                    // depend on the stopping token, which may already be cancelled
                                    // during shutdown.
                                    await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closed by server", CancellationToken.None);
                                }
                            }
                        }
                        else
                        {
                            // A plain HTTP request to /ws gets 400 Bad Request with an empty body.
                            context.Response.StatusCode = 400;
                        }
                    });

                    // Binds the port and starts serving. A port already in use makes this throw,
                    // and the exception filter below decides whether another port is tried.
                    await _app.StartAsync();
                    // Recorded only after a successful start, so ActivePort never names a port
                    // that failed to bind.
                    ActivePort = port;
                    // Ends the search loop with this host kept in _app.
                    started = true;
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is System.Net.Sockets.SocketException)
                {
                    // Only a bind-type failure (IOException or SocketException) leads here. For
                    // example, a failure on 8080 moves the next attempt to 8081.
                    port++;
                    // The failed host was already built, so it is disposed and cleared before the
                    // next pass builds a new one. If the last allowed port fails, _app stays null.
                    if (_app != null)
                    {
                        // Releases whatever the failed attempt set up before another port is
                        // tried.
                        await _app.DisposeAsync();
                        _app = null;
                    }
                }
            }

            // Reached with started still false only when every port up to 8100 failed with a bind
            // error, or when startPort was above 8100 from the start.
            if (!started)
            {
                // A plain Exception whose Italian message says no free port could be found for the
                // local web server. ActivePort keeps whatever value it had before this call.
                throw new Exception("Impossibile trovare una porta libera per il server web locale.");
            }
        }

        /// <summary>
        /// Stops and disposes the host if one is running and does nothing otherwise; a second call
        /// finds _app null and returns at once.
        /// </summary>
        public async Task StopAsync()
        {
            if (_app != null)
            {
                // Stopping cancels the ApplicationStopping token, so the pending receive in each
                // /ws handler ends. Each handler's finally block then unregisters its socket.
                await _app.StopAsync().ConfigureAwait(false);
                // Disposal comes after the stop. ConfigureAwait(false) lets both continuations run
                // without going back to the caller's synchronization context.
                await _app.DisposeAsync().ConfigureAwait(false);
                // Back to the not-started state: StartAsync can now build a new host, and
                // ActivePort reads 0.
                _app = null;
                ActivePort = 0;
            }
        }

        /// <summary>
        /// Packs the current timer and meeting values into one JSON message, stores it as the
        /// snapshot for future clients and starts a send to each open socket. It returns once the
        /// sends are started, not when they finish. The values arrive as display-ready text and CSS
        /// percentages, and the page only chooses among them and combines them. With isOvertime
        /// true, extraTime replaces remaining as the big timer and the progress bar fills to 100
        /// whatever progressPercent says. An overallAccumulatedDelay of exactly "0m 0s" shows grey,
        /// one starting with '-' shows green, and any other shows red.
        /// </summary>
        public void BroadcastState(
            string remaining, 
            string elapsed, 
            bool isOvertime, 
            string extraTime, 
            string partTitle, 
            string state, 
            string plannedDuration,
            double progressPercent,
            object partsList,
            string overallAccumulatedDelay,
            bool isDelayRecoveryActive,
            bool isMeetingActive,
            double onTrackLeftPercent,
            string onTrackDeviationText,
            string onTrackColor,
            bool isProjectionVisible,
            string meetingStartTimeText,
            string targetEndText,
            string projectedEndText,
            string overallDeviationText,
            string overallColor,
            double projElapsedPercent,
            double projProjectedPercent,
            double projTargetPercent)
        {
            // An anonymous object whose property names are the parameter names. These are the
            // exact keys the page reads (data.remaining, data.onTrackLeftPercent and so on), so
            // renaming a parameter renames its JSON key, and the page falls back to its default
            // for that field. partsList is typed object, and System.Text.Json serializes an
            // object-typed property by its runtime type. The names of each element's own
            // properties, such as title, isActive, isCompleted, isSkipped, recordedElapsed and
            // differenceColor, therefore have to match what the page reads.
            var stateObj = new 
            { 
                remaining, 
                elapsed, 
                isOvertime, 
                extraTime,
                partTitle,
                state,
                plannedDuration,
                progressPercent,
                partsList,
                overallAccumulatedDelay,
                isDelayRecoveryActive,
                isMeetingActive,
                onTrackLeftPercent,
                onTrackDeviationText,
                onTrackColor,
                isProjectionVisible,
                meetingStartTimeText,
                targetEndText,
                projectedEndText,
                overallDeviationText,
                overallColor,
                projElapsedPercent,
                projProjectedPercent,
                projTargetPercent
            };

            // The new JSON replaces the cached snapshot before any send starts, so a client that
            // connects during the loop below still gets this newest state. On the page each
            // message rebuilds the checklist from scratch. Each part shows as active, skipped,
            // completed or pending, in that order of priority. A completed part that was not
            // skipped glows red when isOvertimeCompleted is set, or green when isSavedCompleted is
            // set. The list re-centers on the active part only when that part's title changes and
            // the checklist panel is the one showing.
            _lastBroadcastState = System.Text.Json.JsonSerializer.Serialize(stateObj);

            // ConcurrentDictionary.Values returns a snapshot copy, so sockets that handlers add or
            // remove while the loop runs do not disturb the iteration.
            var socketsToBroadcast = _sockets.Values;
            foreach (var socket in socketsToBroadcast)
            {
                // Sockets that are closing or closed are skipped. A socket that closes between
                // this check and its send only makes SendToSocketAsync swallow an exception.
                if (socket.State == WebSocketState.Open)
                {
                    // Not awaited, so a slow client holds up neither the caller nor the other
                    // clients. The discarded task cannot fault, because SendToSocketAsync catches
                    // its own exceptions.
                    _ = SendToSocketAsync(socket, _lastBroadcastState);
                }
            }
        }

        /// <summary>
        /// Sends the whole string as one UTF-8 text message with endOfMessage set, so the page's
        /// onmessage always receives a complete JSON document it can parse alone. Used both for the
        /// snapshot sent to a new client and for every broadcast.
        /// </summary>
        private async Task SendToSocketAsync(WebSocket socket, string message)
        {
            // Every failure is swallowed, from a socket that closed mid-send to a torn connection.
            // Dead sockets are removed by the receive loop's finally block, not here.
            try
            {
                // Encoded again on each call, so a broadcast to n open sockets encodes the same
                // JSON n times.
                var bytes = Encoding.UTF8.GetBytes(message);
                // No cancellation token, so a send is not cut short by the host stopping. It ends
                // only when it completes or the socket fails.
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch { /* Ignore broken send buffer pipes */ }
        }

        // Built-in Single-Page Application (SPA) Payload Page
        private string GetChronoHtmlPage() => @"<!DOCTYPE html>
<html lang=""it"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no"">
    <title>brimeTor - Web Chrono Companion</title>
    <link href=""https://fonts.googleapis.com/css2?family=Inter:wght@300;400;500;600;700;800&family=Outfit:wght@400;600;700;900&display=swap"" rel=""stylesheet"">
    <style>
        :root {
            --bg-color: #0b0f19;
            --card-bg: rgba(30, 41, 59, 0.5);
            --card-border: rgba(255, 255, 255, 0.05);
            --text-color: #f8fafc;
            --accent-color: #3b82f6;
            --accent-glow: rgba(59, 130, 246, 0.35);
            --overtime-color: #ef4444;
            --overtime-glow: rgba(239, 68, 68, 0.5);
            --success-color: #10b981;
            --slate-400: #94a3b8;
            --slate-500: #64748b;
            --slate-700: #334155;
        }

        * {
            box-sizing: border-box;
            margin: 0;
            padding: 0;
            -webkit-tap-highlight-color: transparent;
        }

        body {
            font-family: 'Inter', sans-serif;
            background-color: var(--bg-color);
            color: var(--text-color);
            min-height: 100vh;
            display: flex;
            flex-direction: column;
            justify-content: center;
            align-items: center;
            overflow: hidden;
            transition: background 0.5s ease;
            position: relative;
        }

        /* Background neon ambient glows */
        body::before, body::after {
            content: '';
            position: absolute;
            width: 300px;
            height: 300px;
            border-radius: 50%;
            background: var(--accent-color);
            filter: blur(120px);
            opacity: 0.15;
            z-index: -1;
            transition: all 0.5s ease;
        }

        body::before {
            top: -50px;
            left: -50px;
        }

        body::after {
            bottom: -50px;
            right: -50px;
        }

        body.overtime {
            background-color: #1a0808;
        }

        body.overtime::before, body.overtime::after {
            background: var(--overtime-color);
            opacity: 0.2;
        }

        .main-container {
            width: 92%;
            max-width: 500px;
            /* Altezza adattiva: fino a 680px ma mai oltre il viewport (meno un margine),
               così le due barre superiori non tagliano il contenuto su schermi bassi. */
            height: min(680px, calc(100dvh - 24px));
            border-radius: 28px;
            background: var(--card-bg);
            backdrop-filter: blur(20px);
            -webkit-backdrop-filter: blur(20px);
            border: 1px solid var(--card-border);
            box-shadow: 0 25px 50px -12px rgba(0, 0, 0, 0.6);
            display: flex;
            flex-direction: column;
            overflow: hidden;
            position: relative;
            transition: border-color 0.3s ease, box-shadow 0.3s ease;
        }

        body.overtime .main-container {
            border-color: rgba(239, 68, 68, 0.2);
            box-shadow: 0 25px 50px -12px rgba(239, 68, 68, 0.3);
        }

        /* Permanent On-Track Scale Bar Styles */
        .on-track-container {
            width: 100%;
            padding: 18px 22px 10px 22px;
            border-bottom: 1px solid rgba(255, 255, 255, 0.05);
            background: rgba(15, 23, 42, 0.2);
            flex-shrink: 0;
        }

        .on-track-header {
            display: flex;
            justify-content: space-between;
            align-items: center;
            margin-bottom: 8px;
        }

        .on-track-label {
            font-size: 0.68rem;
            font-weight: 700;
            color: var(--slate-500);
            letter-spacing: 0.08em;
        }

        .on-track-value {
            font-size: 0.78rem;
            font-weight: 800;
            color: var(--slate-400);
            transition: color 0.3s ease;
        }

        .on-track-scale-wrapper {
            position: relative;
            width: 100%;
            height: 20px;
            display: flex;
            align-items: center;
        }

        .on-track-scale-bar {
            width: 100%;
            height: 8px;
            border-radius: 4px;
            border: 1px solid rgba(255, 255, 255, 0.04);
            background: linear-gradient(90deg, 
                #22c55e 0%, 
                #22c55e 20%, 
                #475569 45%, 
                #475569 55%, 
                #ef4444 80%, 
                #ef4444 100%
            );
        }

        .on-track-pointer {
            position: absolute;
            width: 12px;
            height: 12px;
            border-radius: 50%;
            background: #ffffff;
            border: 3px solid var(--slate-700);
            box-shadow: 0 0 8px rgba(255, 255, 255, 0.8);
            top: 50%;
            transform: translate(-50%, -50%);
            transition: left 0.4s cubic-bezier(0.1, 0.8, 0.3, 1), border-color 0.3s ease;
        }

        /* Meeting-End Projection */
        .projection-container {
            width: 100%;
            padding: 10px 22px 14px 22px;
            border-bottom: 1px solid rgba(255, 255, 255, 0.05);
            background: rgba(15, 23, 42, 0.2);
            flex-shrink: 0;
        }

        .projection-header {
            display: flex;
            justify-content: space-between;
            align-items: center;
            margin-bottom: 8px;
        }

        .projection-title {
            font-size: 0.68rem;
            font-weight: 700;
            color: var(--slate-500);
            letter-spacing: 0.08em;
        }

        .projection-summary {
            font-size: 0.78rem;
            font-weight: 800;
            color: var(--slate-400);
            transition: color 0.3s ease;
        }

        .projection-bar-wrapper {
            position: relative;
            width: 100%;
            height: 16px;
            display: flex;
            align-items: center;
        }

        .projection-track {
            position: absolute;
            width: 100%;
            height: 8px;
            border-radius: 4px;
            border: 1px solid rgba(255, 255, 255, 0.04);
            background: var(--slate-700);
        }

        .projection-elapsed {
            position: absolute;
            left: 0;
            height: 8px;
            border-radius: 4px 0 0 4px;
            background: #3b82f6;
            transition: width 0.4s cubic-bezier(0.1, 0.8, 0.3, 1);
        }

        .projection-residual {
            position: absolute;
            height: 8px;
            background: #475569;
            opacity: 0.55;
            transition: left 0.4s cubic-bezier(0.1, 0.8, 0.3, 1), width 0.4s cubic-bezier(0.1, 0.8, 0.3, 1), background 0.3s ease;
        }

        .projection-target {
            position: absolute;
            width: 2px;
            height: 16px;
            background: #f8fafc;
            box-shadow: 0 0 4px rgba(255, 255, 255, 0.6);
            top: 50%;
            transform: translate(-50%, -50%);
            transition: left 0.4s cubic-bezier(0.1, 0.8, 0.3, 1);
        }

        /* Carousel Layout */
        .carousel-viewport {
            width: 100%;
            flex: 1;
            overflow: hidden;
            position: relative;
            touch-action: pan-y; /* Prevent browser horizontal history/bounce swipes */
            -webkit-user-select: none; /* Prevent Safari text selection during swipe */
            user-select: none; /* Prevent text selection during swipe */
        }

        .carousel-track {
            display: flex;
            width: 200%;
            height: 100%;
            transition: transform 0.5s cubic-bezier(0.16, 1, 0.3, 1);
            touch-action: pan-y; /* Ensure compatibility */
            -webkit-user-select: none;
            user-select: none;
        }

        .carousel-panel {
            width: 50%;
            height: 100%;
            padding: 1.75rem;
            display: flex;
            flex-direction: column;
            overflow-y: auto; /* Se il contenuto eccede l'altezza disponibile, scorre invece di troncare */
            overflow-x: hidden;
            scrollbar-width: none; /* Hide scrollbar for clean UI */
            touch-action: pan-y; /* Let browser handle vertical scroll natively, ignore horizontal */
            -webkit-user-select: none;
            user-select: none;
        }

        .carousel-panel::-webkit-scrollbar {
            display: none;
        }

        /* PANEL 1: Live Timer Styles */
        #panelTimer {
            justify-content: space-between;
            align-items: center;
            text-align: center;
        }

        .part-badge-wrapper {
            width: 100%;
            display: flex;
            justify-content: center;
            margin-bottom: 0.5rem;
        }

        .part-badge {
            display: inline-block;
            padding: 10px 20px;
            background-color: var(--accent-color);
            color: white;
            border-radius: 16px;
            font-size: 0.95rem;
            font-weight: 600;
            letter-spacing: 0.03em;
            line-height: 1.4;
            box-shadow: 0 4px 14px var(--accent-glow);
            max-width: 100%;
            white-space: normal;
            word-break: break-word;
            transition: background-color 0.3s, box-shadow 0.3s;
        }

        body.overtime .part-badge {
            background-color: var(--overtime-color);
            box-shadow: 0 4px 14px var(--overtime-glow);
        }

        .timer-container {
            flex: 1;
            display: flex;
            flex-direction: column;
            justify-content: center;
            align-items: center;
            width: 100%;
            margin: 1.5rem 0;
        }

        .timer-display {
            font-family: 'Outfit', sans-serif;
            font-size: clamp(4.5rem, 18vw, 7.5rem);
            font-weight: 900;
            line-height: 0.95;
            letter-spacing: -0.03em;
            text-shadow: 0 0 35px rgba(0, 0, 0, 0.4);
            font-variant-numeric: tabular-nums;
        }

        body.overtime .timer-display {
            color: var(--overtime-color);
            animation: pulse-text 1.5s infinite alternate;
        }

        @keyframes pulse-text {
            0% { transform: scale(1); text-shadow: 0 0 30px rgba(239, 68, 68, 0.4); }
            100% { transform: scale(1.02); text-shadow: 0 0 50px rgba(239, 68, 68, 0.75); }
        }

        /* Progress Bar */
        .progress-container {
            width: 100%;
            margin: 1.5rem 0 1rem 0;
        }

        .progress-bar-bg {
            width: 100%;
            height: 12px;
            border-radius: 9999px;
            background: rgba(255, 255, 255, 0.05);
            border: 1px solid rgba(255, 255, 255, 0.03);
            overflow: hidden;
            position: relative;
        }

        .progress-bar-fill {
            height: 100%;
            width: 0%;
            border-radius: 9999px;
            background: linear-gradient(90deg, #2563eb, var(--accent-color));
            box-shadow: 0 0 12px var(--accent-color);
            transition: width 0.4s cubic-bezier(0.1, 0.8, 0.3, 1), background-color 0.3s;
        }

        body.overtime .progress-bar-fill {
            background: linear-gradient(90deg, #dc2626, var(--overtime-color));
            box-shadow: 0 0 12px var(--overtime-color);
            width: 100% !important; /* Force full in overtime */
        }

        .stats-grid {
            width: 100%;
            display: grid;
            grid-template-columns: 1fr 1fr;
            gap: 1.25rem;
            border-top: 1px solid rgba(255, 255, 255, 0.06);
            padding-top: 1.5rem;
            margin-top: auto;
        }

        .stat-card {
            display: flex;
            flex-direction: column;
            align-items: center;
        }

        .stat-label {
            font-size: 0.75rem;
            color: var(--slate-400);
            text-transform: uppercase;
            letter-spacing: 0.1em;
            margin-bottom: 0.35rem;
            font-weight: 600;
        }

        .stat-value {
            font-size: 1.4rem;
            font-weight: 700;
            font-variant-numeric: tabular-nums;
        }

        /* PANEL 2: Program Status Styles */
        #panelProgram {
            align-items: flex-start;
            text-align: left;
        }

        .panel-title {
            font-family: 'Outfit', sans-serif;
            font-size: 1.15rem;
            font-weight: 700;
            text-transform: uppercase;
            letter-spacing: 0.05em;
            color: var(--accent-color);
            margin-bottom: 1rem;
            display: flex;
            align-items: center;
            gap: 8px;
        }

        body.overtime .panel-title {
            color: var(--overtime-color);
        }

        /* Program Telemetry Header Info */
        .program-header-info {
            width: 100%;
            display: flex;
            justify-content: space-between;
            align-items: center;
            background: rgba(255, 255, 255, 0.03);
            border: 1px solid rgba(255, 255, 255, 0.05);
            border-radius: 12px;
            padding: 10px 14px;
            margin-bottom: 1.25rem;
        }

        .header-info-block {
            display: flex;
            flex-direction: column;
        }

        .header-info-label {
            font-size: 0.7rem;
            color: var(--slate-400);
            text-transform: uppercase;
            letter-spacing: 0.05em;
            margin-bottom: 2px;
        }

        .header-info-val {
            font-size: 0.95rem;
            font-weight: 700;
        }

        .delay-recovery-pill {
            padding: 3px 8px;
            border-radius: 9999px;
            font-size: 0.65rem;
            font-weight: 700;
            text-transform: uppercase;
            letter-spacing: 0.05em;
            display: inline-block;
        }

        .delay-recovery-pill.active {
            background: rgba(16, 185, 129, 0.15);
            color: var(--success-color);
            border: 1px solid rgba(16, 185, 129, 0.3);
        }

        .delay-recovery-pill.inactive {
            background: rgba(148, 163, 184, 0.1);
            color: var(--slate-400);
            border: 1px solid rgba(148, 163, 184, 0.2);
        }

        /* Scrollable Parts List */
        .parts-list-container {
            width: 100%;
            flex: 1;
            overflow-y: auto;
            display: flex;
            flex-direction: column;
            gap: 12px;
            padding-right: 2px;
            touch-action: pan-y; /* Inherit pan-y touch behavior on list */
            -webkit-user-select: none;
            user-select: none;
        }

        /* Scrollbar for parts list */
        .parts-list-container::-webkit-scrollbar {
            width: 4px;
        }

        .parts-list-container::-webkit-scrollbar-track {
            background: transparent;
        }

        .parts-list-container::-webkit-scrollbar-thumb {
            background: var(--slate-700);
            border-radius: 9999px;
        }

        /* Part Card Component */
        .part-item-card {
            width: 100%;
            background: rgba(255, 255, 255, 0.02);
            border: 1px solid rgba(255, 255, 255, 0.04);
            border-radius: 14px;
            padding: 14px 16px;
            min-height: 58px; /* High row height to fit actual times and saved/overtimes beautifully */
            display: flex;
            align-items: center;
            justify-content: space-between;
            transition: all 0.3s ease;
            touch-action: pan-y; /* Ensure cards respect the pan-y gesture block */
            -webkit-user-select: none;
            user-select: none;
            pointer-events: none; /* Let touches pass through to the scroll container to completely bypass WebKit scroll-locking on nested child cards */
        }

        .part-item-card.active {
            background: rgba(59, 130, 246, 0.1);
            border-color: rgba(59, 130, 246, 0.3);
            box-shadow: 0 4px 12px rgba(59, 130, 246, 0.1);
        }

        body.overtime .part-item-card.active {
            background: rgba(239, 68, 68, 0.1);
            border-color: rgba(239, 68, 68, 0.3);
            box-shadow: 0 4px 12px rgba(239, 68, 68, 0.1);
        }

        /* Glowing completed overtime border/background */
        .part-item-card.completed-overtime {
            background: rgba(239, 68, 68, 0.08) !important;
            border: 1.5px solid rgba(239, 68, 68, 0.5) !important;
            box-shadow: 0 0 16px rgba(239, 68, 68, 0.28) !important;
        }

        /* Glowing completed saved time border/background */
        .part-item-card.completed-saved {
            background: rgba(16, 185, 129, 0.06) !important;
            border: 1.5px solid rgba(16, 185, 129, 0.4) !important;
            box-shadow: 0 0 16px rgba(16, 185, 129, 0.2) !important;
        }

        .part-item-left {
            display: flex;
            align-items: center;
            gap: 10px;
            flex: 1;
            min-width: 0; /* Enable text ellipsis */
        }

        /* Status Bullet Indicator */
        .part-status-indicator {
            width: 18px;
            height: 18px;
            border-radius: 50%;
            display: flex;
            align-items: center;
            justify-content: center;
            flex-shrink: 0;
        }

        .part-status-indicator.pending {
            border: 2px solid var(--slate-500);
        }

        .part-status-indicator.active {
            border: 2px solid var(--accent-color);
            background: transparent;
            position: relative;
        }

        .part-status-indicator.active::after {
            content: '';
            width: 8px;
            height: 8px;
            border-radius: 50%;
            background: var(--accent-color);
            animation: pulse-dot 1.2s infinite ease-in-out;
        }

        body.overtime .part-status-indicator.active {
            border-color: var(--overtime-color);
        }

        body.overtime .part-status-indicator.active::after {
            background: var(--overtime-color);
        }

        @keyframes pulse-dot {
            0% { transform: scale(0.6); opacity: 0.5; }
            50% { transform: scale(1.1); opacity: 1; }
            100% { transform: scale(0.6); opacity: 0.5; }
        }

        .part-status-indicator.completed {
            background: var(--success-color);
            color: #0b0f19;
            font-size: 0.65rem;
            font-weight: 900;
        }

        .part-status-indicator.skipped {
            background: var(--slate-700);
            color: var(--slate-400);
            font-size: 0.6rem;
            font-weight: 700;
        }

        .part-item-title {
            font-size: 0.85rem;
            font-weight: 500;
            white-space: nowrap;
            overflow: hidden;
            text-overflow: ellipsis;
        }

        .part-item-card.active .part-item-title {
            font-weight: 700;
        }

        .part-item-right {
            display: flex;
            flex-direction: column;
            align-items: flex-end;
            margin-left: 8px;
            flex-shrink: 0;
        }

        .part-item-durations {
            display: flex;
            align-items: center;
            gap: 6px;
        }

        .part-item-planned {
            font-size: 0.75rem;
            color: var(--slate-400);
        }

        .part-item-elapsed {
            font-size: 0.8rem;
            font-weight: 600;
        }

        .part-item-diff {
            font-size: 0.7rem;
            font-weight: 700;
            margin-top: 1px;
        }

        /* BOTTOM NAVIGATION BAR & CONTROLS */
        .bottom-navigation-bar {
            width: 100%;
            height: 52px;
            border-top: 1px solid rgba(255, 255, 255, 0.05);
            background: rgba(15, 23, 42, 0.4);
            display: flex;
            justify-content: center;
            align-items: center;
            position: relative;
            padding: 0 1.5rem;
        }

        /* Carousel Navigation Dots */
        .carousel-dots {
            display: flex;
            align-items: center;
            gap: 10px;
            z-index: 10;
        }

        .carousel-dot {
            width: 8px;
            height: 8px;
            border-radius: 50%;
            background-color: var(--slate-700);
            cursor: pointer;
            transition: all 0.3s cubic-bezier(0.4, 0, 0.2, 1);
        }

        .carousel-dot.active {
            width: 24px;
            border-radius: 9999px;
            background-color: var(--accent-color);
            box-shadow: 0 0 10px var(--accent-glow);
        }

        body.overtime .carousel-dot.active {
            background-color: var(--overtime-color);
            box-shadow: 0 0 10px var(--overtime-glow);
        }

        /* Live connection status bar in bottom nav */
        .status-bar {
            position: absolute;
            right: 1.5rem;
            font-size: 0.68rem;
            color: var(--slate-500);
            display: flex;
            align-items: center;
            gap: 6px;
            z-index: 100;
        }

        @media (max-width: 380px) {
            .status-bar span {
                display: none;
            }
        }

        .status-dot {
            width: 6px;
            height: 6px;
            border-radius: 50%;
            background-color: var(--overtime-color);
        }

        .status-dot.connected {
            background-color: var(--success-color);
            box-shadow: 0 0 6px var(--success-color);
        }

        .status-dot.connecting {
            background-color: #f59e0b;
            animation: blink 1s infinite alternate;
        }

        @keyframes blink {
            0% { opacity: 0.3; }
            100% { opacity: 1; }
        }
    </style>
</head>
<body>
    <div class=""main-container"">
        <!-- Permanent On-Track Timing Deviation Scale Bar -->
        <div class=""on-track-container"" id=""onTrackContainer"" style=""display: none;"">
            <div class=""on-track-header"">
                <span class=""on-track-label"">ALLINEAMENTO PROGRAMMA</span>
                <span class=""on-track-value"" id=""onTrackValue"">Adunanza non attiva</span>
            </div>
            <div class=""on-track-scale-wrapper"">
                <div class=""on-track-scale-bar""></div>
                <div class=""on-track-pointer"" id=""onTrackPointer"" style=""left: 50%;""></div>
            </div>
        </div>

        <!-- Meeting-End Projection: fine adunanza stimata vs target -->
        <div class=""projection-container"" id=""projectionContainer"" style=""display: none;"">
            <div class=""projection-header"">
                <span class=""projection-title"">FINE ADUNANZA</span>
                <span class=""projection-summary"" id=""projectionSummary"">--:--</span>
            </div>
            <div class=""projection-bar-wrapper"">
                <div class=""projection-track""></div>
                <div class=""projection-elapsed"" id=""projectionElapsed"" style=""width: 0%;""></div>
                <div class=""projection-residual"" id=""projectionResidual"" style=""left: 0%; width: 0%;""></div>
                <div class=""projection-target"" id=""projectionTarget"" style=""left: 100%;""></div>
            </div>
        </div>

        <div class=""carousel-viewport"">
            <div class=""carousel-track"" id=""carouselTrack"">
                
                <!-- PANEL 1: LIVE STOPWATCH TIMER -->
                <div class=""carousel-panel"" id=""panelTimer"">
                    <div class=""part-badge-wrapper"">
                        <div id=""partBadge"" class=""part-badge"">Nessuna Parte Attiva</div>
                    </div>

                    <div class=""timer-container"">
                        <div id=""timer"" class=""timer-display"">00:00</div>
                        
                        <!-- Dynamic Progress Bar -->
                        <div class=""progress-container"">
                            <div class=""progress-bar-bg"">
                                <div id=""progressBarFill"" class=""progress-bar-fill""></div>
                            </div>
                        </div>
                    </div>

                    <div class=""stats-grid"">
                        <div class=""stat-card"">
                            <span class=""stat-label"">Trascorso</span>
                            <span id=""elapsed"" class=""stat-value"">00:00</span>
                        </div>
                        <div class=""stat-card"">
                            <span class=""stat-label"">Fine stimata</span>
                            <span id=""state"" class=""stat-value"">--:--</span>
                        </div>
                    </div>
                </div>

                <!-- PANEL 2: MEETING PROGRAM CHECKLIST -->
                <div class=""carousel-panel"" id=""panelProgram"">
                    <div class=""panel-title"">
                        <span>📋</span> Stato Programma
                    </div>

                    <!-- Program statistics & settings header -->
                    <div class=""program-header-info"">
                        <div class=""header-info-block"">
                            <span class=""header-info-label"">Recupero automatico</span>
                            <div id=""recoveryStatusPill"" class=""delay-recovery-pill inactive"">Disattivato</div>
                        </div>
                        <div class=""header-info-block"" style=""align-items: flex-end;"">
                            <span class=""header-info-label"">Ritardo accumulato</span>
                            <span id=""overallDelayText"" class=""header-info-val"" style=""color: var(--slate-400);"">0m 0s</span>
                        </div>
                    </div>

                    <!-- Scrollable Parts list -->
                    <div class=""parts-list-container"" id=""partsList"">
                        <div style=""text-align: center; color: var(--slate-500); font-size: 0.85rem; padding-top: 3rem;"">
                            Nessun programma scaricato
                        </div>
                    </div>
                </div>

            </div>
        </div>

        <!-- Bottom Nav Carousel dots -->
        <div class=""bottom-navigation-bar"">
            <div class=""carousel-dots"">
                <div class=""carousel-dot active"" id=""dot0"" onclick=""goToPanel(0)""></div>
                <div class=""carousel-dot"" id=""dot1"" onclick=""goToPanel(1)""></div>
            </div>
            <!-- Footer Connection State -->
            <div class=""status-bar"">
                <div id=""statusDot"" class=""status-dot connecting""></div>
                <span id=""statusText"">Connessione in corso...</span>
            </div>
        </div>
    </div>

    <script>
        const carouselTrack = document.getElementById('carouselTrack');
        const timerEl = document.getElementById('timer');
        const partBadgeEl = document.getElementById('partBadge');
        const progressBarFill = document.getElementById('progressBarFill');
        const elapsedEl = document.getElementById('elapsed');
        const stateEl = document.getElementById('state');
        
        const recoveryStatusPill = document.getElementById('recoveryStatusPill');
        const overallDelayText = document.getElementById('overallDelayText');
        const partsListEl = document.getElementById('partsList');

        const statusDot = document.getElementById('statusDot');
        const statusText = document.getElementById('statusText');

        let activePanel = 0;
        let socket;
        let lastActivePartTitle = null;

        // Escape text for insertion into HTML markup
        function escapeHtml(value) {
            return String(value ?? '').replace(/[&<>""']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '""': '&quot;', ""'"": '&#39;' }[c]));
        }

        // Scroll to active program part and center it
        function scrollToActivePart(smooth = true) {
            setTimeout(() => {
                const activeCard = partsListEl.querySelector('.part-item-card.active');
                if (!activeCard) return;

                // 1. Scroll the checklist container (partsListEl)
                const containerRect = partsListEl.getBoundingClientRect();
                const cardRect = activeCard.getBoundingClientRect();
                
                // If elements are hidden or not rendered, bypass
                if (containerRect.width === 0 || cardRect.width === 0) return;

                const containerScrollOffset = (cardRect.top - containerRect.top) + partsListEl.scrollTop - (containerRect.height / 2) + (cardRect.height / 2);
                partsListEl.scrollTo({
                    top: containerScrollOffset,
                    behavior: smooth ? 'smooth' : 'auto'
                });

                // 2. Scroll the parent panel (#panelProgram) if it is the one overflowing
                const panelEl = document.getElementById('panelProgram');
                if (panelEl) {
                    const panelRect = panelEl.getBoundingClientRect();
                    const panelScrollOffset = (cardRect.top - panelRect.top) + panelEl.scrollTop - (panelRect.height / 2) + (cardRect.height / 2);
                    panelEl.scrollTo({
                        top: panelScrollOffset,
                        behavior: smooth ? 'smooth' : 'auto'
                    });
                }
            }, 50);
        }

        // Carousel Navigation
        function goToPanel(index) {
            activePanel = index;
            
            // Update track translation
            carouselTrack.style.transform = `translateX(-${index * 50}%)`;
            
            // Update dots activation
            document.getElementById('dot0').classList.toggle('active', index === 0);
            document.getElementById('dot1').classList.toggle('active', index === 1);
            
            // If navigating to the program checklist panel, scroll the active part into view instantly
            if (index === 1) {
                scrollToActivePart(false);
            }
        }

        // Mobile touch swipe logic
        let touchStartX = 0;
        let touchStartY = 0;
        let touchEndX = 0;
        let touchEndY = 0;
        let isSwipeActive = false;

        const carouselViewport = document.querySelector('.carousel-viewport');

        carouselViewport.addEventListener('touchstart', e => {
            touchStartX = e.touches[0].clientX;
            touchStartY = e.touches[0].clientY;
            touchEndX = touchStartX;
            touchEndY = touchStartY;
            isSwipeActive = true;

            // Prevent Safari's native edge history swipe before it can even start!
            const edgeThreshold = 30; // 30px captures Safari edge gestures without blocking main UI clicks
            if (touchStartX < edgeThreshold || touchStartX > (window.innerWidth - edgeThreshold)) {
                if (e.cancelable) {
                    e.preventDefault(); // Annuls the Safari history swipe gesture completely at browser start
                }
            }
        }, { passive: false });

        carouselViewport.addEventListener('touchmove', e => {
            if (!isSwipeActive) return;

            touchEndX = e.touches[0].clientX;
            touchEndY = e.touches[0].clientY;

            const deltaX = touchEndX - touchStartX;
            const deltaY = touchEndY - touchStartY;
            const absDeltaX = Math.abs(deltaX);
            const absDeltaY = Math.abs(deltaY);

            // 1. Resolve vertical/diagonal scroll conflicts
            // If horizontal movement is dominant, prevent native page/history swipe on Safari/iOS
            if (absDeltaX > absDeltaY * 1.2) {
                if (e.cancelable) {
                    e.preventDefault(); // Stop Safari native history swipe & rubber-banding
                }
            }
        }, { passive: false });

        carouselViewport.addEventListener('touchend', e => {
            if (!isSwipeActive) return;
            isSwipeActive = false;
            handleSwipe();
        }, { passive: true });

        function handleSwipe() {
            const thresholdX = 55; // minimum swipe distance required in pixels
            const deltaX = touchEndX - touchStartX;
            const deltaY = touchEndY - touchStartY;
            const absDeltaX = Math.abs(deltaX);
            const absDeltaY = Math.abs(deltaY);

            // If vertical movement was significant, ignore the swipe (lets native scroll handle it)
            if (absDeltaX < absDeltaY * 1.5) {
                return;
            }

            // Process swipe (edge-started swipes are allowed since Safari's gesture is already blocked)
            if (deltaX < -thresholdX) {
                // Swiped left -> Panel 1 to Panel 2
                goToPanel(1);
            } else if (deltaX > thresholdX) {
                // Swiped right -> Panel 2 to Panel 1
                goToPanel(0);
            }
        }

        // Realtime WebSocket Connection
        function connect() {
            statusDot.className = 'status-dot connecting';
            statusText.innerText = 'Connessione in corso...';

            const protocol = window.location.protocol === 'https:' ? 'wss:' : 'ws:';
            const wsUrl = `${protocol}//${window.location.host}/ws`;

            socket = new WebSocket(wsUrl);

            socket.onopen = () => {
                statusDot.className = 'status-dot connected';
                statusText.innerText = 'Connesso in tempo reale';
            };

            socket.onmessage = (event) => {
                const data = JSON.parse(event.data);

                // --- ON-TRACK TIMING DEVIATION CONTAINER UPDATE ---
                const onTrackContainer = document.getElementById('onTrackContainer');
                const onTrackValue = document.getElementById('onTrackValue');
                const onTrackPointer = document.getElementById('onTrackPointer');

                if (data.isMeetingActive) {
                    onTrackContainer.style.display = 'block';
                    onTrackValue.innerText = data.onTrackDeviationText || '0m 0s (In orario)';
                    onTrackValue.style.color = data.onTrackColor || 'var(--slate-400)';
                    onTrackPointer.style.left = `${data.onTrackLeftPercent ?? 50}%`;
                    onTrackPointer.style.borderColor = data.onTrackColor || 'var(--slate-700)';
                } else {
                    onTrackContainer.style.display = 'none';
                }

                // --- MEETING-END PROJECTION UPDATE ---
                const projectionContainer = document.getElementById('projectionContainer');
                if (data.isProjectionVisible) {
                    projectionContainer.style.display = 'block';

                    const summary = document.getElementById('projectionSummary');
                    summary.innerText = `Stima ${data.projectedEndText || '--:--'} · target ${data.targetEndText || '--:--'} · ${data.overallDeviationText || ''}`;
                    summary.style.color = data.overallColor || 'var(--slate-400)';

                    const elapsedPct = data.projElapsedPercent || 0;
                    const projectedPct = Math.max(elapsedPct, data.projProjectedPercent || 0);
                    const targetPct = (data.projTargetPercent != null) ? data.projTargetPercent : 100;

                    document.getElementById('projectionElapsed').style.width = `${elapsedPct}%`;
                    const residual = document.getElementById('projectionResidual');
                    residual.style.left = `${elapsedPct}%`;
                    residual.style.width = `${Math.max(0, projectedPct - elapsedPct)}%`;
                    residual.style.background = data.overallColor || '#475569';
                    document.getElementById('projectionTarget').style.left = `${targetPct}%`;
                } else {
                    projectionContainer.style.display = 'none';
                }

                // --- PANEL 1 UPDATES ---
                
                // 1. Timer Digits & Overtime body style
                if (data.isOvertime) {
                    document.body.classList.add('overtime');
                    timerEl.innerText = data.extraTime || '00:00';
                } else {
                    document.body.classList.remove('overtime');
                    timerEl.innerText = data.remaining || '00:00';
                }

                // 2. Title Part Badge (Title + Planned Duration)
                let partTitleString = data.partTitle || 'Nessuna Parte Attiva';
                if (data.plannedDuration && data.partTitle && data.partTitle !== 'Adunanza terminata!' && data.partTitle !== 'Modalità manuale') {
                    partTitleString = `${data.partTitle} (${data.plannedDuration})`;
                }
                partBadgeEl.innerText = partTitleString;
                partBadgeEl.style.display = data.partTitle ? 'inline-block' : 'none';

                // 3. Progress Bar Fill Percent
                const fillPercent = data.isOvertime ? 100 : (data.progressPercent || 0);
                progressBarFill.style.width = `${fillPercent}%`;

                // 4. Elapsed string + ""Fine stimata"" (orario stimato di fine adunanza + scarto)
                elapsedEl.innerText = data.elapsed || '00:00';

                if (data.isProjectionVisible) {
                    const dev = data.overallDeviationText ? ` (${data.overallDeviationText})` : '';
                    stateEl.innerText = `${data.projectedEndText || '--:--'}${dev}`;
                    stateEl.style.color = data.overallColor || 'var(--text-color)';
                } else {
                    stateEl.innerText = '--:--';
                    stateEl.style.color = 'var(--slate-400)';
                }


                // --- PANEL 2 UPDATES ---

                // 1. Delay Recovery Active status
                if (data.isDelayRecoveryActive) {
                    recoveryStatusPill.innerText = 'Attivo';
                    recoveryStatusPill.className = 'delay-recovery-pill active';
                } else {
                    recoveryStatusPill.innerText = 'Disattivato';
                    recoveryStatusPill.className = 'delay-recovery-pill inactive';
                }

                // 2. Overall Accumulated Delay text & color
                const delayVal = data.overallAccumulatedDelay || '0m 0s';
                overallDelayText.innerText = delayVal;
                if (delayVal !== '0m 0s' && !delayVal.startsWith('-')) {
                    overallDelayText.style.color = 'var(--overtime-color)';
                } else if (delayVal.startsWith('-')) {
                    overallDelayText.style.color = 'var(--success-color)';
                } else {
                    overallDelayText.style.color = 'var(--slate-400)';
                }

                // 3. Render Parts checklist
                if (data.partsList && data.partsList.length > 0) {
                    partsListEl.innerHTML = '';
                    let newActivePartTitle = null;
                    let activeCard = null;

                    data.partsList.forEach((part) => {
                        const card = document.createElement('div');
                        
                        // Set glowing border completed classes if overtime or saved
                        let cardClass = `part-item-card ${part.isActive ? 'active' : ''}`;
                        if (part.isCompleted && !part.isSkipped) {
                            if (part.isOvertimeCompleted) {
                                cardClass += ' completed-overtime';
                            } else if (part.isSavedCompleted) {
                                cardClass += ' completed-saved';
                            }
                        }
                        card.className = cardClass;

                        if (part.isActive) {
                            newActivePartTitle = part.title;
                        }

                        // Determine status icon class/type
                        let statusIndicatorHtml = '';
                        if (part.isActive) {
                            statusIndicatorHtml = '<div class=""part-status-indicator active""></div>';
                        } else if (part.isSkipped) {
                            statusIndicatorHtml = '<div class=""part-status-indicator skipped"">↷</div>';
                        } else if (part.isCompleted) {
                            statusIndicatorHtml = '<div class=""part-status-indicator completed"">✓</div>';
                        } else {
                            statusIndicatorHtml = '<div class=""part-status-indicator pending""></div>';
                        }

                        // Formulate duration info display with backward compatibility
                        let rightColHtml = '';
                        const plannedDur = part.plannedDuration || part.plannedDurationText || '0 min';
                        const elapsedVal = part.recordedElapsed || part.elapsedText || '';
                        const diffVal = part.recordedDifference || part.differenceText || '';

                        if (part.isSkipped) {
                            rightColHtml = `
                                <span class=""part-item-skipped"" style=""color: var(--slate-500); font-size: 0.75rem; font-weight: bold;"">
                                    ↷ Saltata
                                </span>
                            `;
                        } else if (part.isCompleted) {
                            const diffColor = part.differenceColor || 'var(--slate-400)';
                            rightColHtml = `
                                <span class=""part-item-elapsed"">${escapeHtml(elapsedVal)}</span>
                                <span class=""part-item-diff"" style=""color: ${escapeHtml(diffColor)}"">${escapeHtml(diffVal)}</span>
                            `;
                        } else if (part.isActive) {
                            rightColHtml = `
                                <span class=""part-item-elapsed"">${escapeHtml(data.elapsed || '00:00')}</span>
                                <span class=""part-item-planned"">di ${escapeHtml(plannedDur)}</span>
                            `;
                        } else {
                            rightColHtml = `
                                <span class=""part-item-planned"">${escapeHtml(plannedDur)}</span>
                            `;
                        }

                        card.innerHTML = `
                            <div class=""part-item-left"">
                                ${statusIndicatorHtml}
                                <span class=""part-item-title"">${escapeHtml(part.title)}</span>
                            </div>
                            <div class=""part-item-right"">
                                ${rightColHtml}
                            </div>
                        `;
                        partsListEl.appendChild(card);
                        if (part.isActive) {
                            activeCard = card;
                        }
                    });

                    // Auto-scroll to keep active part visible when it changes
                    if (activeCard && newActivePartTitle !== lastActivePartTitle) {
                        lastActivePartTitle = newActivePartTitle;
                        // Scroll only if the program panel is currently active/visible
                        if (activePanel === 1) {
                            scrollToActivePart(true);
                        }
                    } else if (!activeCard) {
                        lastActivePartTitle = null;
                    }
                } else {
                    partsListEl.innerHTML = '<div style=""text-align: center; color: var(--slate-500); font-size: 0.85rem; padding-top: 3rem;"">Nessuna parte disponibile</div>';
                    lastActivePartTitle = null;
                }
            };

            socket.onclose = () => {
                statusDot.className = 'status-dot';
                statusText.innerText = 'Disconnesso. Riconnessione in corso...';
                document.body.classList.remove('overtime');
                setTimeout(connect, 2000);
            };

            socket.onerror = () => {
                socket.close();
            };
        }

        connect();
    </script>
</body>
</html>";
    }
}
