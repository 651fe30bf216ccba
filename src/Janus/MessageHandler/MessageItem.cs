using System;

namespace Janus.MessageHandler
{
    /// <summary>
    /// One message for the MessageHandler queue: the message, its tag and block state, and how long
    /// and how often the handler waits for its reply. A Retries of -1 means the handler's default.
    /// </summary>
    class MessageItem
    {
        private DateTime _queuedAt = DateTime.Now;

        public MessageItem()
        {
            TagBlock = BlockTagsType.NONE;
            Timeout = -1;
            Retries = -1;
        }

        /// <summary>
        /// A full copy, queue time included.
        /// </summary>
        public MessageItem(MessageItem other)
        {
            Message = other.Message;
            Tag = other.Tag;
            TagBlock = other.TagBlock;
            Priority = other.Priority;
            Timeout = other.Timeout;
            Retries = other.Retries;
            InhibitTimer = other.InhibitTimer;
            _queuedAt = other._queuedAt;
        }

        public MessageItem(object message, string tag, BlockTagsType tagBlock, int timeout)
            : this()
        {
            Message = message;
            Tag = tag;
            TagBlock = tagBlock;
            Timeout = timeout;
        }

        public MessageItem(object message, string tag, int timeout)
            : this(message, tag, BlockTagsType.NONE, timeout)
        {
        }

        public MessageItem(object message, string tag, int timeout, int retries)
            : this(message, tag, BlockTagsType.NONE, timeout)
        {
            Retries = retries;
        }

        public object Message { get; set; }
        public string Tag { get; set; }
        public BlockTagsType TagBlock { get; set; }
        /// <summary>
        /// Higher values are sent first.
        /// </summary>
        public int Priority { get; set; }
        public int Timeout { get; set; }
        public int Retries { get; set; }
        public bool InhibitTimer { get; set; }

        public void markAsQueued()
        {
            _queuedAt = DateTime.Now;
        }

        /// <summary>
        /// Seconds since the item was last queued.
        /// </summary>
        public double getQueueAge()
        {
            return (DateTime.Now - _queuedAt).TotalSeconds;
        }

        public override string ToString()
        {
            return Message == null ? "" : Message.ToString();
        }
    }
}
