/* Stand-in for the maker's WebRTCPlugin library, which streams an actor's rig, blend shapes and audio
   to a WebRTC peer (a host program, not rebuilt). Each stream is a UDP socket on the loopback address:
   ConnectWebRTC opens it and reports "127.0.0.1:<port>" as the handle through the data callback. A peer
   joins by sending one datagram there (the latest sender is the peer); rig, morphs and audio then go to
   it, one datagram each: "rig", "morphs" or "audio <rate> <channels>", a newline, the subject, a
   newline, then the bytes handed over. Create and destroy open nothing. */
#include "udp.h"

typedef void (*DataCallback)(const void *data, int32_t size);

typedef struct
{
    udp_lock lock;
    udp_socket socket;
    DataCallback callback;
    struct sockaddr_in peer;
    int hasPeer;
} Stream;

EXPORT void *CreateWebRTC(void)
{
    Stream *stream = calloc(1, sizeof *stream);
    if (!stream)
        return NULL;
    udp_startup();
    udp_lock_init(&stream->lock);
    stream->socket = UDP_NONE;
    return stream;
}

EXPORT void DisconnectWebRTC(void *instance)
{
    Stream *stream = instance;
    if (!stream)
        return;
    udp_lock_take(&stream->lock);
    if (stream->socket != UDP_NONE)
        udp_close(stream->socket);
    stream->socket = UDP_NONE;
    stream->hasPeer = 0;
    udp_lock_give(&stream->lock);
}

EXPORT void *DestroyWebRTC(void *instance)
{
    Stream *stream = instance;
    if (!stream)
        return NULL;
    DisconnectWebRTC(stream);
    udp_lock_free(&stream->lock);
    free(stream);
    return NULL;
}

EXPORT void SetWebRTCDataCallback(void *instance, DataCallback callback)
{
    Stream *stream = instance;
    if (stream)
        stream->callback = callback;
}

/* The config ({"subject": ...}) names nothing the stream needs. */
EXPORT void ConnectWebRTC(void *instance, const char *config)
{
    Stream *stream = instance;
    struct sockaddr_in addr = {0};
    socklen_t length = sizeof addr;
    char handle[32];
    (void)config;
    if (!stream)
        return;
    DisconnectWebRTC(stream);

    addr.sin_family = AF_INET;
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    udp_socket s = udp_open(&addr);
    if (s == UDP_NONE || getsockname(s, (struct sockaddr *)&addr, &length) != 0)
    {
        if (s != UDP_NONE)
            udp_close(s);
        return;
    }
#ifdef _WIN32
    u_long nonBlocking = 1;
    ioctlsocket(s, FIONBIO, &nonBlocking);
#else
    fcntl(s, F_SETFL, fcntl(s, F_GETFL) | O_NONBLOCK);
#endif
    udp_lock_take(&stream->lock);
    stream->socket = s;
    udp_lock_give(&stream->lock);

    int size = sprintf(handle, "127.0.0.1:%u", (unsigned)ntohs(addr.sin_port));
    if (stream->callback)
        stream->callback(handle, size);
}

/* Takes the sender of any datagram waiting on the socket as the peer. Called under the lock. */
static void take_peer(Stream *stream)
{
    char buffer[512];
    struct sockaddr_in from;
    socklen_t length = sizeof from;
    while (stream->socket != UDP_NONE &&
           recvfrom(stream->socket, buffer, sizeof buffer, 0, (struct sockaddr *)&from, &length) >= 0)
    {
        stream->peer = from;
        stream->hasPeer = 1;
        length = sizeof from;
    }
}

EXPORT int32_t IsWebRTCConnected(void *instance)
{
    Stream *stream = instance;
    if (!stream)
        return 0;
    udp_lock_take(&stream->lock);
    take_peer(stream);
    int connected = stream->hasPeer;
    udp_lock_give(&stream->lock);
    return connected;
}

static void send_message(Stream *stream, const char *kind, const char *subject, const void *payload, size_t size)
{
    if (!stream || !payload || size == 0)
        return;
    udp_lock_take(&stream->lock);
    take_peer(stream);
    if (stream->hasPeer)
        udp_send_message(stream->socket, &stream->peer, kind, subject, payload, size);
    udp_lock_give(&stream->lock);
}

EXPORT void WebRTCSendRig(void *instance, const uint8_t *rig, int32_t length, const char *subject)
{
    if (length > 0)
        send_message(instance, "rig", subject, rig, (size_t)length);
}

EXPORT void WebRTCSendMorphs(void *instance, const float *morphs, int32_t count, const char *subject)
{
    if (count > 0)
        send_message(instance, "morphs", subject, morphs, (size_t)count * sizeof(float));
}

EXPORT void WebRTCSendAudio(void *instance, const uint8_t *sample, int32_t size, int32_t rate, int32_t channels,
                            const char *subject)
{
    char kind[48];
    sprintf(kind, "audio %d %d", (int)rate, (int)channels);
    if (size > 0)
        send_message(instance, kind, subject, sample, (size_t)size);
}
