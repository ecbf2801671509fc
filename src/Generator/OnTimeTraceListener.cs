/*
 * Sends all Trace output through one listener that rewrites and timestamps each message, then
 * either echoes it to the console and ProjectContext or, once a session has started, buffers it
 * and flushes the buffer to numbered files. Start must run first so Current is the installed
 * listener. StartSession then creates the timer and the buffer. Write, Timer_Tick and EndSession
 * all post through PostSession while holding the SessionTimer lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

using VelsaLia.UI;

namespace VelsaLia.Generator
{
    public class OnTimeTraceListener: TextWriterTraceListener
    {
        // number of miliseconds for session log entry gets posted
        private int _sessionLoggingFrequency;
        /// <summary>
        /// This is captured once, when the listener is created. A message counts as already stamped
        /// if it contains this short date, so after midnight the check still uses the day the
        /// listener was created.
        /// </summary>
        private string Today = DateTime.Today.ToShortDateString();
        public string SessionID { get; set; }
        public long LastSessionLogTime { get; set; }
        public int SessionIndex { get; set; }
        public StringBuilder Session { get; set; }
        public Timer SessionTimer { get; set; }

        public static OnTimeTraceListener Current { get; set; }

        /// <summary>
        /// Clearing every existing listener first leaves this instance as the only Trace target.
        /// AutoFlush makes each Trace call reach Write without an explicit Flush.
        /// </summary>
        public static void Start()
	    {
            System.Diagnostics.Trace.Listeners.Clear();
            OnTimeTraceListener myListener = new OnTimeTraceListener();
            Current = myListener;
            System.Diagnostics.Trace.AutoFlush = true;
            System.Diagnostics.Trace.Listeners.Add(myListener);
        }
	    public override void Write(string message)
	    {

            if (!string.IsNullOrEmpty(LibraryManager.MyDocumentsName))
            {
                // The trailing backslash is part of the match, so only occurrences of the folder
                // used as a path prefix are shortened to the display name.
                message = message.Replace(LibraryManager.MyDocuments + "\\", LibraryManager.MyDocumentsName + "\\");
            }

            // Adding time stamp at the start of each message
            if (!string.IsNullOrEmpty(message) && !message.Contains(Today))
            {
                message = $"{DateTime.Now} {message}";
            }

            if (Session == null) 
            {
                try
                {
                    Console.Write(message);
                }
                catch (Exception) { }
                ProjectContext.Write(message);
            }
            else
            {
                lock (SessionTimer)
                { 
                    Session.Append(message);
                    // The first buffered message only starts the clock. A later write posts once
                    // at least _sessionLoggingFrequency milliseconds have elapsed, which is 500
                    // with the default.
                    if (LastSessionLogTime == 0)
                    {
                        LastSessionLogTime = DateTime.Now.Ticks;
                        return;
                    }
                    // Elapsed ticks are turned into milliseconds before being compared with the
                    // posting frequency.
                    if ((DateTime.Now.Ticks - LastSessionLogTime) / TimeSpan.TicksPerMillisecond >= _sessionLoggingFrequency)
                    {
                        PostSession();
                        LastSessionLogTime = DateTime.Now.Ticks;
                    }
                }
            }
        }

        public override void WriteLine(string message)
        {
            Write(message + "\r\n");
        }

        public void StartSession(string buildSession)
        {
            // The argument has the form "id" or "id:frequency", so "build42:1000" gives SessionID
            // build42 and a period of 1000 ms. A missing or unparsable frequency keeps the
            // previous value, and zero falls back to 500.
            string[] splitSession = buildSession.Split(new[] {':' });
            SessionID = splitSession[0];
            // init session log entry posting frequency
            if (splitSession.Length == 2 && int.TryParse(splitSession[1], out int frequency))
            {
                _sessionLoggingFrequency = frequency;
            }
            if (_sessionLoggingFrequency == 0)
            {
                _sessionLoggingFrequency = 500;
            }
            // The timer is there before Session, whose writes lock on it, and starts after it.
            SessionTimer = new Timer(Timer_Tick);
            Session = new StringBuilder();
            // A due time of 0 makes the first tick fire at once, and later ticks then come every
            // _sessionLoggingFrequency milliseconds.
            SessionTimer.Change(0, _sessionLoggingFrequency);
        }

        private void Timer_Tick(object state)
        {
            lock (SessionTimer)
            {
                // After the final post the session is over and its "done" file stays.
                if (SessionIndex != -1)
                {
                    PostSession();
                }
            }
        }

        public void EndSession()
        {
            if (Session != null)
            {
                lock (SessionTimer)
                {
                    // Setting the index to -1 makes PostSession write the "done" file even when
                    // the buffer is empty, and it turns later timer ticks into no-ops.
                    SessionIndex = -1;
                    PostSession();
                }
            }
        }

        /// <summary>
        /// Each post writes the buffer and clears it. Numbered posts use four-digit indexes, so
        /// index 7 writes SessionID-0007.txt. An empty buffer produces no file, except for the
        /// final "done" post.
        /// </summary>
        public void PostSession()
        {
            if (Session.Length > 0 || SessionIndex == -1)
            {
                string index;
                if (SessionIndex != -1)
                {
                    index = SessionIndex.ToString("D4");
                }
                else
                {
                    index = "done";
                }
                
                var outputFile = $"{SessionID}-{index}.txt";
                var sessionFolder = Path.Combine(ProjectBuilder.Root, "Sessions");
                if (!Directory.Exists(sessionFolder)) Directory.CreateDirectory(sessionFolder);
                File.WriteAllText(Path.Combine(sessionFolder, outputFile), Session.ToString(), Encoding.UTF8);
                
                Session.Clear();
                if (SessionIndex != -1)
                {
                    SessionIndex++;
                }
            }
        }
    }
}
