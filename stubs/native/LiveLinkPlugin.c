/* Stand-in for the maker's LiveLinkPlugin library, the sender that streams retargeted skeletons to
   LiveLink clients (host programs, not rebuilt). Its messages leave from the unicast endpoint
   ({"endpoint":"ip:port"} on connect, or LiveLinkSetUnicastEndpoint) and go, one UDP datagram each,
   to every static endpoint: "add", "remove" or "skeleton", a newline, the subject, a newline; a
   skeleton then holds one line per named bone:
   id \t name \t parent \t x \t y \t z \t qx \t qy \t qz \t qw \t sx \t sy \t sz \n */
#include "udp.h"
#include "skeleton.h"

typedef struct
{
    char text[300];
    struct sockaddr_in addr;
    int count;
} StaticEndpoint;

typedef struct
{
    udp_lock lock;
    udp_socket socket;
    char unicast[300];
    StaticEndpoint *endpoints;
    int endpointCount;
} LiveLink;

EXPORT void *CreateLiveLink(void)
{
    LiveLink *link = calloc(1, sizeof *link);
    if (!link)
        return NULL;
    udp_startup();
    udp_lock_init(&link->lock);
    link->socket = UDP_NONE;
    return link;
}

EXPORT void DisconnectLiveLink(void *instance)
{
    LiveLink *link = instance;
    if (!link)
        return;
    udp_lock_take(&link->lock);
    if (link->socket != UDP_NONE)
        udp_close(link->socket);
    link->socket = UDP_NONE;
    udp_lock_give(&link->lock);
}

EXPORT void *DestroyLiveLink(void *instance)
{
    LiveLink *link = instance;
    if (!link)
        return NULL;
    DisconnectLiveLink(link);
    udp_lock_free(&link->lock);
    free(link->endpoints);
    free(link);
    return NULL;
}

/* (Re)opens the socket on the unicast endpoint; it stays closed when that does not parse or bind. */
EXPORT void LiveLinkSetUnicastEndpoint(void *instance, const char *endpoint)
{
    LiveLink *link = instance;
    struct sockaddr_in addr;
    if (!link || !endpoint || strlen(endpoint) >= sizeof link->unicast)
        return;
    DisconnectLiveLink(link);
    udp_lock_take(&link->lock);
    strcpy(link->unicast, endpoint);
    if (udp_parse_endpoint(endpoint, &addr))
        link->socket = udp_open(&addr);
    udp_lock_give(&link->lock);
}

EXPORT void ConnectLiveLink(void *instance, const char *config)
{
    char endpoint[300];
    if (udp_config_endpoint(config, endpoint, sizeof endpoint))
        LiveLinkSetUnicastEndpoint(instance, endpoint);
    else
        DisconnectLiveLink(instance);
}

EXPORT int32_t IsLiveLinkConnected(void *instance)
{
    LiveLink *link = instance;
    return link && link->socket != UDP_NONE;
}

/* An endpoint added twice is kept once and sent to once; it goes when removed as often. */
EXPORT void LiveLinkAddStaticEndpoint(void *instance, const char *endpoint)
{
    LiveLink *link = instance;
    struct sockaddr_in addr;
    if (!link || !endpoint || strlen(endpoint) >= sizeof link->endpoints->text || !udp_parse_endpoint(endpoint, &addr))
        return;
    udp_lock_take(&link->lock);
    int i = 0;
    while (i < link->endpointCount && strcmp(link->endpoints[i].text, endpoint) != 0)
        i++;
    if (i < link->endpointCount)
        link->endpoints[i].count++;
    else
    {
        StaticEndpoint *grown = realloc(link->endpoints, (size_t)(i + 1) * sizeof *grown);
        if (grown)
        {
            link->endpoints = grown;
            strcpy(grown[i].text, endpoint);
            grown[i].addr = addr;
            grown[i].count = 1;
            link->endpointCount++;
        }
    }
    udp_lock_give(&link->lock);
}

EXPORT void LiveLinkRemoveStaticEndpoint(void *instance, const char *endpoint)
{
    LiveLink *link = instance;
    if (!link || !endpoint)
        return;
    udp_lock_take(&link->lock);
    for (int i = 0; i < link->endpointCount; i++)
        if (strcmp(link->endpoints[i].text, endpoint) == 0)
        {
            if (--link->endpoints[i].count == 0)
                link->endpoints[i] = link->endpoints[--link->endpointCount];
            break;
        }
    udp_lock_give(&link->lock);
}

static void send_message(LiveLink *link, const char *kind, const char *subject, const void *payload, size_t size)
{
    if (!link)
        return;
    udp_lock_take(&link->lock);
    for (int i = 0; i < link->endpointCount; i++)
        udp_send_message(link->socket, &link->endpoints[i].addr, kind, subject, payload, size);
    udp_lock_give(&link->lock);
}

EXPORT void LiveLinkAddSubject(void *instance, const char *subject)
{
    send_message(instance, "add", subject, NULL, 0);
}

EXPORT void LiveLinkRemoveSubject(void *instance, const char *subject)
{
    send_message(instance, "remove", subject, NULL, 0);
}

EXPORT void LiveLinkSendSkeleton(void *instance, const Skeleton *skeleton, const char *subject)
{
    if (!skeleton)
        return;
    /* At most MAX_BONES lines of a 63-character name, three integers' worth and ten floats. */
    char *text = malloc(MAX_BONES * 320);
    size_t used = 0;
    if (!text)
        return;
    for (int i = 0; i < MAX_BONES; i++)
    {
        const Bone *b = &skeleton->bones[i];
        const char *nul = memchr(b->name, '\0', sizeof b->name);
        int length = nul ? (int)(nul - b->name) : (int)sizeof b->name;
        if (length == 0)
            continue;
        used += (size_t)sprintf(text + used, "%d\t%.*s\t%d\t%.9g\t%.9g\t%.9g\t%.9g\t%.9g\t%.9g\t%.9g\t%.9g\t%.9g\t%.9g\n",
                                i, length, b->name, b->parentIndex, b->x, b->y, b->z, b->qx, b->qy, b->qz, b->qw,
                                b->sx, b->sy, b->sz);
    }
    send_message(instance, "skeleton", subject, text, used);
    free(text);
}
