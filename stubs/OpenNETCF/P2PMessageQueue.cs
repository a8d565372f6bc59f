// Stand-in for OpenNETCF's point-to-point message queue (OpenNETCF.WindowsCE.Messaging.P2PMessageQueue,
// Message, ReadWriteResult), which wraps a Windows CE queue that does not exist here.
// The queue is a folder named after it under the temp folder; each message is one file in it. A reader
// raises DataOnQueueChanged once for each file that arrives and Receive takes the oldest (reads and
// deletes it). Names starting with '.' are writes in progress: a writer writes such a file, then renames it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace OpenNETCF.WindowsCE.Messaging
{
    public enum ReadWriteResult
    {
        Success,
        Timeout,
        BufferFail
    }

    public class Message
    {
        public byte[] MessageBytes { get; set; }
    }

    public class P2PMessageQueue
    {
        private readonly string _folder;
        private readonly int _maxMessageLength;
        private readonly Action<Exception> _log;
        private readonly HashSet<string> _announced = new HashSet<string>();
        private volatile bool _closed;

        public event EventHandler DataOnQueueChanged;

        // maxMessages bounds writers on the device; writers here are other processes writing files.
        public P2PMessageQueue(bool readAccess, string name, int maxMessageLength, int maxMessages, Action<Exception> log)
        {
            _folder = Path.Combine(Path.GetTempPath(), name);
            _maxMessageLength = maxMessageLength;
            _log = log;
            Directory.CreateDirectory(_folder);
            if (readAccess) new Thread(Watch) { IsBackground = true, Name = name }.Start();
        }

        public ReadWriteResult Receive(Message message)
        {
            string oldest = Messages().FirstOrDefault();
            if (oldest == null) return ReadWriteResult.Timeout;
            byte[] bytes = File.ReadAllBytes(oldest);
            File.Delete(oldest);
            if (bytes.Length > _maxMessageLength) return ReadWriteResult.BufferFail;
            message.MessageBytes = bytes;
            return ReadWriteResult.Success;
        }

        public void Close()
        {
            _closed = true;
        }

        private string[] Messages()
        {
            return Directory.GetFiles(_folder)
                .Where(f => !Path.GetFileName(f).StartsWith("."))
                .OrderBy(File.GetLastWriteTimeUtc).ThenBy(f => f, StringComparer.Ordinal)
                .ToArray();
        }

        private void Watch()
        {
            while (!_closed)
            {
                try
                {
                    // The queue lives as long as its reader: a folder removed under it is made again.
                    Directory.CreateDirectory(_folder);
                    string[] present = Messages();
                    _announced.IntersectWith(present);
                    foreach (string file in present)
                    {
                        if (_closed) break;
                        if (_announced.Add(file)) DataOnQueueChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    _log?.Invoke(ex);
                }
                Thread.Sleep(100);
            }
        }
    }
}
