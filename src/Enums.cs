/*
 * Names the states of the streaming download program, and the reply and command codes of the
 * streaming download protocol, as byte values.
 */
namespace AldeZo
{
    /// <summary>
    /// Most steps come in pairs: a request state and an _RSP state that waits for its reply.
    /// SDLP_RESET_RSP has no request partner.
    /// </summary>
    public enum SDLProgram_status
    {
        SDLP_WAIT,
        SDLP_HELLO,
        SDLP_HELLO_RSP,
        SDLP_CLOSE,
        SDLP_CLOSE_RSP,
        SDLP_SECURITY_MODE,
        SDLP_SECURITY_RSP,
        SDLP_PARTITION_TABLE,
        SDLP_PARTITION_TABLE_RSP,
        SDLP_OPEN_MULTIIMAGE,
        SDLP_OPEN_MULTIIMAGE_RSP,
        SDLP_STREAM_WRITE,
        SDLP_STREAM_WRITE_RSP,
        SDLP_BACKUPQCN,
        SDLP_BACKUPQCN_RSP,
        SDLP_RESET_RSP,
        SDLP_FINISH,
        SDLP_EXIT
    }

    // The reply codes that StreamingDLReceviceComportResponse stores.
    public enum StreamingDLResponse : byte
    {
        STREAMING_DLOAD_INFO_CMD = 2,
        STREAMING_DLOAD_WRITE_ACK_CMD = 8,
        STREAMING_DLOAD_SECURITY_MODE_CMD = 13,
        STREAMING_DLOAD_CLOSE_ACK_CMD = 22,
        STREAMING_DLOAD_DETECT_CMD = 24,
        STREAMING_DLOAD_MULTI_IMAGE_QUERY_CMD = 26,
        STREAMING_DLOAD_ERASE_CMD = 28,
        STREAMING_DLOAD_OVERRIDE_PARTITION_QUERY_CMD = 35
    }

    /// <summary>
    /// Byte-backed like StreamingDLResponse, so a value casts straight to and from a byte.
    /// </summary>
    public enum DLCommandType : byte
    {
        HDLC_STREAMING_DLOAD_STREAM_WRITE_CMD = 0x07
    }
}
