namespace Janus.MessageHandler
{
    /// <summary>
    /// The type of Start or End Block Tag that was detected on incoming data.
    /// </summary>
    enum BlockTagsType
    {
        /// <summary>
        /// Describes a single entry log message
        /// </summary>
        SINGLE = 0,
        /// <summary>
        /// A Block start marker 
        /// </summary>
        BLOCKSTART = 1,
        /// <summary>
        /// A block end marker
        /// </summary>
        BLOCKEND = 2,
        /// <summary>
        /// A marker showing data is held between the block tags
        /// </summary>
        INBLOCK = 3,
        /// <summary>
        /// No block marker detected
        /// </summary>
        NONE = 4
    }
}
