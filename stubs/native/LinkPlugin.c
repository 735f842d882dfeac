/* Stand-in for the maker's MobuPlugin, UnityPlugin and WarudoPlugin libraries, the senders that stream
   an actor's rig to MotionBuilder, Unity or Warudo (host programs, not rebuilt). One source built three
   times with LINK set to Mobu, Unity or Warudo, which names the exports (CreateMobuLink, MobuLinkSendRig...).
   Connect takes {"endpoint":"host:port"} (null: not connected); add subject, remove subject and send rig
   each send one UDP datagram there: "add", "remove" or "rig", a newline, the subject, a newline, then
   (for a rig) the rig's exact bytes. */
#include "udp.h"

#ifndef LINK
#error "LINK must name the link (Mobu, Unity or Warudo)"
#endif

#define JOIN2(a, b) a##b
#define NAME2(a, b) JOIN2(a, b)
#define JOIN3(a, b, c) a##b##c
#define NAME3(a, b, c) JOIN3(a, b, c)

typedef struct
{
    udp_lock lock;
    udp_socket socket;
    struct sockaddr_in endpoint;
} Link;

EXPORT void *NAME3(Create, LINK, Link)(void)
{
    Link *link = calloc(1, sizeof *link);
    if (!link)
        return NULL;
    udp_startup();
    udp_lock_init(&link->lock);
    link->socket = UDP_NONE;
    return link;
}

EXPORT void NAME3(Disconnect, LINK, Link)(void *instance)
{
    Link *link = instance;
    if (!link)
        return;
    udp_lock_take(&link->lock);
    if (link->socket != UDP_NONE)
        udp_close(link->socket);
    link->socket = UDP_NONE;
    udp_lock_give(&link->lock);
}

EXPORT void *NAME3(Destroy, LINK, Link)(void *instance)
{
    Link *link = instance;
    if (!link)
        return NULL;
    NAME3(Disconnect, LINK, Link)(link);
    udp_lock_free(&link->lock);
    free(link);
    return NULL;
}

EXPORT void NAME3(Connect, LINK, Link)(void *instance, const char *config)
{
    Link *link = instance;
    char endpoint[300];
    struct sockaddr_in addr;
    if (!link)
        return;
    NAME3(Disconnect, LINK, Link)(link);
    if (!udp_config_endpoint(config, endpoint, sizeof endpoint) || !udp_parse_endpoint(endpoint, &addr))
        return;

    udp_lock_take(&link->lock);
    link->endpoint = addr;
    link->socket = udp_open(NULL);
    udp_lock_give(&link->lock);
}

EXPORT int32_t NAME3(Is, LINK, LinkConnected)(void *instance)
{
    Link *link = instance;
    return link && link->socket != UDP_NONE;
}

static void send_message(Link *link, const char *kind, const char *subject, const void *payload, size_t size)
{
    if (!link)
        return;
    udp_lock_take(&link->lock);
    udp_send_message(link->socket, &link->endpoint, kind, subject, payload, size);
    udp_lock_give(&link->lock);
}

EXPORT void NAME2(LINK, LinkAddSubject)(void *instance, const char *subject)
{
    send_message(instance, "add", subject, NULL, 0);
}

EXPORT void NAME2(LINK, LinkRemoveSubject)(void *instance, const char *subject)
{
    send_message(instance, "remove", subject, NULL, 0);
}

EXPORT void NAME2(LINK, LinkSendRig)(void *instance, const uint8_t *rig, int32_t length, const char *subject)
{
    if (rig && length > 0)
        send_message(instance, "rig", subject, rig, (size_t)length);
}
