using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwPolygonOutputCallback
    {
        // Messages queued while polygons are output; callers flush them between faces.
        private readonly List<string> m_aMessages = new List<string>();

        /// <summary>
        /// Queues a message about the output (thread safe).
        /// </summary>
        public void AddMessage(string sMessage)
        {
            lock (m_aMessages)
            {
                m_aMessages.Add(sMessage);
            }
        }

        /// <summary>
        /// True when messages are queued.
        /// </summary>
        public bool MessagesPresent()
        {
            lock (m_aMessages)
            {
                return m_aMessages.Count > 0;
            }
        }

        /// <summary>
        /// Writes the queued messages to the console.
        /// </summary>
        public void DumpMessages()
        {
            lock (m_aMessages)
            {
                foreach (string sMessage in m_aMessages)
                {
                    Console.WriteLine(sMessage);
                }
            }
        }

        /// <summary>
        /// Empties the message queue.
        /// </summary>
        public void ClearMessages()
        {
            lock (m_aMessages)
            {
                m_aMessages.Clear();
            }
        }
    }
}
