/* UDP and lock helpers shared by the link stand-ins (LinkPlugin.c, LiveLinkPlugin.c, WebRTCPlugin.c):
   "host:port" endpoints, the {"endpoint": ...} config, one datagram per message with a readable
   header ("<kind>\n<subject>\n") before the payload. */
#ifndef CALVAVO_UDP_H
#define CALVAVO_UDP_H

#include "stub.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#include <winsock2.h>
#include <ws2tcpip.h>
typedef SOCKET udp_socket;
#define UDP_NONE INVALID_SOCKET
#define udp_close closesocket
typedef CRITICAL_SECTION udp_lock;
#define udp_lock_init(l) InitializeCriticalSection(l)
#define udp_lock_free(l) DeleteCriticalSection(l)
#define udp_lock_take(l) EnterCriticalSection(l)
#define udp_lock_give(l) LeaveCriticalSection(l)
#else
#include <arpa/inet.h>
#include <fcntl.h>
#include <netdb.h>
#include <netinet/in.h>
#include <pthread.h>
#include <sys/socket.h>
#include <unistd.h>
typedef int udp_socket;
#define UDP_NONE (-1)
#define udp_close close
typedef pthread_mutex_t udp_lock;
#define udp_lock_init(l) pthread_mutex_init(l, NULL)
#define udp_lock_free(l) pthread_mutex_destroy(l)
#define udp_lock_take(l) pthread_mutex_lock(l)
#define udp_lock_give(l) pthread_mutex_unlock(l)
#endif

static inline void udp_startup(void)
{
#ifdef _WIN32
    WSADATA data;
    WSAStartup(MAKEWORD(2, 2), &data);
#endif
}

/* "host:port" (IPv4 address or host name) into an address; 0 when it does not parse or resolve. */
static inline int udp_parse_endpoint(const char *endpoint, struct sockaddr_in *addr)
{
    char host[256];
    const char *colon = endpoint ? strrchr(endpoint, ':') : NULL;
    size_t length = colon ? (size_t)(colon - endpoint) : 0;
    if (!colon || length == 0 || length >= sizeof host || colon[1] == '\0')
        return 0;
    memcpy(host, endpoint, length);
    host[length] = '\0';

    char *end;
    long port = strtol(colon + 1, &end, 10);
    if (*end != '\0' || port < 0 || port > 65535)
        return 0;

    struct addrinfo hints = {0}, *found = NULL;
    hints.ai_family = AF_INET;
    hints.ai_socktype = SOCK_DGRAM;
    if (getaddrinfo(host, NULL, &hints, &found) != 0 || !found)
        return 0;
    memcpy(addr, found->ai_addr, sizeof *addr);
    freeaddrinfo(found);
    addr->sin_port = htons((unsigned short)port);
    return 1;
}

/* The "endpoint" string of a config such as {"endpoint":"127.0.0.1:9000"} into out; 0 when it
   is missing or null. */
static inline int udp_config_endpoint(const char *config, char *out, size_t size)
{
    const char *p = config ? strstr(config, "\"endpoint\"") : NULL;
    if (!p)
        return 0;
    p += strlen("\"endpoint\"");
    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n' || *p == ':')
        p++;
    if (*p != '"')
        return 0;
    const char *end = strchr(++p, '"');
    if (!end || (size_t)(end - p) >= size)
        return 0;
    memcpy(out, p, (size_t)(end - p));
    out[end - p] = '\0';
    return 1;
}

/* A UDP socket bound to addr (any local address when addr is NULL); UDP_NONE on failure. */
static inline udp_socket udp_open(const struct sockaddr_in *addr)
{
    udp_socket s = socket(AF_INET, SOCK_DGRAM, IPPROTO_UDP);
    if (s == UDP_NONE || !addr)
        return s;
    if (bind(s, (const struct sockaddr *)addr, sizeof *addr) != 0)
    {
        udp_close(s);
        return UDP_NONE;
    }
    return s;
}

/* Sends "<kind>\n<subject>\n" followed by the payload as one datagram; 0 on failure. */
static inline int udp_send_message(udp_socket s, const struct sockaddr_in *to, const char *kind, const char *subject,
                            const void *payload, size_t size)
{
    if (s == UDP_NONE)
        return 0;
    if (!subject)
        subject = "";
    size_t header = strlen(kind) + strlen(subject) + 2;
    char *message = malloc(header + size + 1);
    if (!message)
        return 0;
    sprintf(message, "%s\n%s\n", kind, subject);
    if (size)
        memcpy(message + header, payload, size);
    int sent = sendto(s, message, (int)(header + size), 0, (const struct sockaddr *)to, sizeof *to) >= 0;
    free(message);
    return sent;
}

#endif
