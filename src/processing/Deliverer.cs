using System.Collections.Generic;
using System.IO;
using System.Threading;
using galrovo.data;

namespace galrovo.processing
{
    /// <summary>
    /// Moves streams through three queues: idle, then requested, then delivery, then back to idle.
    /// Each queue is guarded by locking the list itself.
    /// </summary>
    class Deliverer
    {
        private bool active = false;

        // Pool of all available streams
        private LinkedList<MemoryStream> idleStreams = new LinkedList<MemoryStream>();

        // Streams with data, waiting to be delivered
        private LinkedList<MemoryStream> requestedStreams = new LinkedList<MemoryStream>();

        // Streams with content, currently being delivered
        private LinkedList<MemoryStream> deliveryStreams = new LinkedList<MemoryStream>();



        /// <summary>
        /// Fills the idle pool up front. With a queueSize of zero or less the pool starts empty and
        /// streams are created on demand.
        /// </summary>
        public Deliverer(int queueSize)
        {
            for (int i = 0; i < queueSize; i++)
            {
                idleStreams.AddLast(new MemoryStream());
            }
        }

        public void addIdleStream(MemoryStream stream)
        {
            lock (idleStreams)
            {
                idleStreams.AddLast(stream);
            }
        }

        /// <summary>
        /// Returns null when no stream is waiting, so callers must check the result.
        /// </summary>
        public MemoryStream getRequestedStream()
        {
            MemoryStream stream = null;
            lock (requestedStreams)
            {
                if (requestedStreams.Count > 0)
                {
                    stream = requestedStreams.First.Value;
                    requestedStreams.RemoveFirst();
                }

            }
            return stream;
        }

        public void addDeliveryStream(MemoryStream stream)
        {
            lock (deliveryStreams)
            {
                deliveryStreams.AddLast(stream);
            }
        }



        /// <summary>
        /// Runs while active is set and queues one stream each time the last one has been taken.
        /// When the idle pool is empty it creates a new stream, so streams are not capped by
        /// queueSize.
        /// </summary>
        public void listenClientRequest()
        {
            MemoryStream stream = null;
            while (active)
            {
                // Wait until the last requested stream has been taken
                while (active && requestedStreams.Count > 0)
                {
                    Thread.Sleep(Consts.WAIT_DELAY);
                }

                // Free one idle stream
                lock (idleStreams)
                {
                    if (idleStreams.Count > 0)
                    {
                        stream = idleStreams.First.Value;
                        idleStreams.RemoveFirst();
                        // Rewinds a reused stream so the next writer starts at the front. The old
                        // bytes past the new write stay in the buffer.
                        stream.Position = 0;
                    }
                    else
                    {
                        stream = new MemoryStream();
                    }
                }

                // Add stream to the queue of requestedStreams streams
                lock (requestedStreams)
                {
                    requestedStreams.AddLast(stream);
                }
            }
        }

        /// <summary>
        /// The stream argument is not used. A frame taken from the delivery queue is returned to
        /// the idle pool.
        /// </summary>
        public void deliver(Stream stream)
        {
            while (active)
            {
                // Obtain a frame to deliver
                MemoryStream delivery = null;
                lock (deliveryStreams)
                {
                    if (deliveryStreams.Count > 0)
                    {
                        delivery = deliveryStreams.First.Value;
                        deliveryStreams.RemoveFirst();
                    }
                }

                if (delivery != null)
                {
                    // Free stream
                    addIdleStream(delivery);
                }
            }
        }



    }
}
