/*
 * Stand-in for the Windows DLLs that the project P/Invokes (iphlpapi.dll, kernel32.dll, user32.dll),
 * built as libwinstubs.so and mapped by Mono's dllmap. The iphlpapi calls answer from Linux's own tables:
 * routes (the kernel's route lookup over netlink), neighbours (/proc/net/arp, and the kernel's IPv6 neighbour table over
 * netlink) and interface indexes (the kernel's, which Mono's NetworkInterface reports). IPv4 addresses are passed as
 * Win32 passes them: network byte order in memory; IPv6 ones in Win32's SOCKADDR_INET.
 */
#include <arpa/inet.h>
#include <dlfcn.h>
#include <ifaddrs.h>
#include <linux/if_packet.h>
#include <net/if_arp.h>
#include <net/if.h>
#include <linux/neighbour.h>
#include <linux/rtnetlink.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_FOUND 1168
#define MIB_IPROUTE_TYPE_DIRECT 3
#define MIB_IPROUTE_TYPE_INDIRECT 4

/* The Win32 MIB_IPFORWARDROW layout. */
typedef struct {
    uint32_t dwForwardDest, dwForwardMask, dwForwardPolicy, dwForwardNextHop, dwForwardIfIndex,
        dwForwardType, dwForwardProto, dwForwardAge, dwForwardNextHopAS,
        dwForwardMetric1, dwForwardMetric2, dwForwardMetric3, dwForwardMetric4, dwForwardMetric5;
} MIB_IPFORWARDROW;

#define WIN32_AF_INET6 23
#define NL_NEIGHBOR_STATE_REACHABLE 4

/* Win32's SOCKADDR_INET as the IPv6 calls use it (a SOCKADDR_IN6; Windows numbers AF_INET6 23). */
typedef struct {
    uint16_t si_family, sin6_port;
    uint32_t sin6_flowinfo;
    unsigned char sin6_addr[16];
    uint32_t sin6_scope_id;
} SOCKADDR_INET;

/* The Win32 MIB_IPFORWARD_ROW2 layout (its IP_ADDRESS_PREFIX written out as address and length). */
typedef struct {
    uint64_t InterfaceLuid;
    uint32_t InterfaceIndex;
    SOCKADDR_INET DestinationPrefix;
    uint8_t DestinationPrefixLength;
    SOCKADDR_INET NextHop;
    uint8_t SitePrefixLength;
    uint32_t ValidLifetime, PreferredLifetime, Metric, Protocol;
    uint8_t Loopback, AutoconfigureAddress, Publish, Immortal;
    uint32_t Age, Origin;
} MIB_IPFORWARD_ROW2;

/* The Win32 MIB_IPNET_ROW2 layout. */
typedef struct {
    SOCKADDR_INET Address;
    uint32_t InterfaceIndex;
    uint64_t InterfaceLuid;
    unsigned char PhysicalAddress[32];
    uint32_t PhysicalAddressLength, State;
    uint8_t Flags;
    uint32_t ReachabilityTime;
} MIB_IPNET_ROW2;

/* Sends one request to the kernel's routing socket; the length of its answer in reply, or -1. */
static int netlink_request(const void *request, int length, char *reply, int size)
{
    int sock = socket(AF_NETLINK, SOCK_RAW | SOCK_CLOEXEC, NETLINK_ROUTE), received = -1;

    if (sock >= 0 && send(sock, request, length, 0) == length)
        received = recv(sock, reply, size, 0);
    if (sock >= 0)
        close(sock);
    return received;
}

/* iphlpapi GetBestRoute: the kernel's own choice from its tables (the entry `ip route get fibmatch` shows). */
int GetBestRoute(uint32_t dest, uint32_t source, MIB_IPFORWARDROW *row)
{
    struct { struct nlmsghdr header; struct rtmsg route; struct rtattr attribute; uint32_t dest; } request = {
        .header = { .nlmsg_len = sizeof request, .nlmsg_type = RTM_GETROUTE, .nlmsg_flags = NLM_F_REQUEST },
        .route = { .rtm_family = AF_INET, .rtm_dst_len = 32, .rtm_flags = RTM_F_FIB_MATCH },
        .attribute = { .rta_len = RTA_LENGTH(sizeof dest), .rta_type = RTA_DST }, .dest = dest };
    char reply[4096];
    struct nlmsghdr *header = (struct nlmsghdr *)reply;
    struct rtmsg *route = NLMSG_DATA(header);
    int length;

    if (!row)
        return ERROR_INVALID_PARAMETER;
    memset(row, 0, sizeof *row);
    length = netlink_request(&request, sizeof request, reply, sizeof reply);
    if (length < 0 || !NLMSG_OK(header, (unsigned int)length) || header->nlmsg_type != RTM_NEWROUTE)
        return ERROR_NOT_FOUND;
    length = RTM_PAYLOAD(header);
    for (struct rtattr *attribute = RTM_RTA(route); RTA_OK(attribute, length); attribute = RTA_NEXT(attribute, length)) {
        uint32_t value = *(uint32_t *)RTA_DATA(attribute);
        if (attribute->rta_type == RTA_DST)
            row->dwForwardDest = value;
        else if (attribute->rta_type == RTA_GATEWAY)
            row->dwForwardNextHop = value;
        else if (attribute->rta_type == RTA_OIF)
            row->dwForwardIfIndex = value;
        else if (attribute->rta_type == RTA_PRIORITY)
            row->dwForwardMetric1 = value;
    }
    row->dwForwardMask = route->rtm_dst_len ? htonl(~0u << (32 - route->rtm_dst_len)) : 0;
    row->dwForwardType = row->dwForwardNextHop ? MIB_IPROUTE_TYPE_INDIRECT : MIB_IPROUTE_TYPE_DIRECT;
    return NO_ERROR;
}

/* iphlpapi GetBestInterface: the interface of the best route. */
int GetBestInterface(uint32_t dest, uint32_t *index)
{
    MIB_IPFORWARDROW row;
    int result = GetBestRoute(dest, 0, &row);

    if (result == NO_ERROR)
        *index = row.dwForwardIfIndex;
    return result;
}

/*
 * iphlpapi GetBestRoute2, for IPv6 destinations (IPv4 goes through GetBestRoute): the route the kernel takes to the
 * address (as `ip -6 route get` shows it) gives the interface, the next hop (unspecified when the address is on-link)
 * and the source address. The LUID, interface, source and sort options narrow nothing here.
 */
int GetBestRoute2(void *luid, uint32_t index, const SOCKADDR_INET *source, const SOCKADDR_INET *dest, uint32_t options,
                  MIB_IPFORWARD_ROW2 *row, SOCKADDR_INET *best_source)
{
    struct { struct nlmsghdr header; struct rtmsg route; struct rtattr attribute; unsigned char dest[16]; } request = {
        .header = { .nlmsg_len = sizeof request, .nlmsg_type = RTM_GETROUTE, .nlmsg_flags = NLM_F_REQUEST },
        .route = { .rtm_family = AF_INET6, .rtm_dst_len = 128 },
        .attribute = { .rta_len = RTA_LENGTH(16), .rta_type = RTA_DST } };
    char reply[4096];
    struct nlmsghdr *header = (struct nlmsghdr *)reply;
    int length;

    if (!dest || !row || !best_source || dest->si_family != WIN32_AF_INET6)
        return ERROR_INVALID_PARAMETER;
    memset(row, 0, sizeof *row);
    memset(best_source, 0, sizeof *best_source);
    memcpy(request.dest, dest->sin6_addr, 16);
    length = netlink_request(&request, sizeof request, reply, sizeof reply);
    if (length < 0 || !NLMSG_OK(header, (unsigned int)length) || header->nlmsg_type != RTM_NEWROUTE)
        return ERROR_NOT_FOUND;
    row->DestinationPrefix = *dest;
    row->DestinationPrefixLength = 128;
    row->NextHop.si_family = best_source->si_family = WIN32_AF_INET6;
    length = RTM_PAYLOAD(header);
    for (struct rtattr *attribute = RTM_RTA(NLMSG_DATA(header)); RTA_OK(attribute, length); attribute = RTA_NEXT(attribute, length)) {
        if (attribute->rta_type == RTA_GATEWAY)
            memcpy(row->NextHop.sin6_addr, RTA_DATA(attribute), 16);
        else if (attribute->rta_type == RTA_PREFSRC)
            memcpy(best_source->sin6_addr, RTA_DATA(attribute), 16);
        else if (attribute->rta_type == RTA_OIF)
            row->InterfaceIndex = *(uint32_t *)RTA_DATA(attribute);
        else if (attribute->rta_type == RTA_PRIORITY)
            row->Metric = *(uint32_t *)RTA_DATA(attribute);
    }
    return NO_ERROR;
}

/* Looks the address up in the kernel's neighbour table; 1 when its entry is complete. */
static int find_neighbour(uint32_t address, unsigned char *mac)
{
    FILE *table = fopen("/proc/net/arp", "r");
    char line[256], ip[INET_ADDRSTRLEN], hw[18];
    unsigned int flags, b[6];
    struct in_addr wanted = { address };
    int found = 0;

    if (!table)
        return 0;
    fgets(line, sizeof line, table);
    while (!found && fgets(line, sizeof line, table)) {
        if (sscanf(line, "%15s %*x %x %17s", ip, &flags, hw) == 3 && (flags & ATF_COM)
            && strcmp(ip, inet_ntoa(wanted)) == 0
            && sscanf(hw, "%x:%x:%x:%x:%x:%x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) == 6) {
            for (int i = 0; i < 6; i++)
                mac[i] = (unsigned char)b[i];
            found = 1;
        }
    }
    fclose(table);
    return found;
}

/* The MAC of the local interface that holds the address; 1 when the address is this machine's. */
static int find_local(uint32_t address, unsigned char *mac)
{
    struct ifaddrs *list, *entry, *link;
    int found = 0;

    if (getifaddrs(&list) < 0)
        return 0;
    for (entry = list; entry && !found; entry = entry->ifa_next) {
        if (!entry->ifa_addr || entry->ifa_addr->sa_family != AF_INET
            || ((struct sockaddr_in *)entry->ifa_addr)->sin_addr.s_addr != address)
            continue;
        for (link = list; link && !found; link = link->ifa_next) {
            if (link->ifa_addr && link->ifa_addr->sa_family == AF_PACKET && strcmp(link->ifa_name, entry->ifa_name) == 0) {
                memcpy(mac, ((struct sockaddr_ll *)link->ifa_addr)->sll_addr, 6);
                found = 1;
            }
        }
    }
    freeifaddrs(list);
    return found;
}

/*
 * iphlpapi SendARP: for one of this machine's addresses, its interface's MAC; else the neighbour's. When the
 * kernel has no complete entry for the neighbour, an empty UDP datagram (from the source address, when one is
 * given) makes it resolve the neighbour; the table is then read again for up to three seconds.
 */
int SendARP(uint32_t dest, uint32_t source, unsigned char *mac, uint32_t *length)
{
    struct sockaddr_in from = { .sin_family = AF_INET, .sin_addr.s_addr = source };
    struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons(9), .sin_addr.s_addr = dest };
    int sock;

    if (!mac || !length || *length < 6)
        return ERROR_INVALID_PARAMETER;
    if (!find_local(dest, mac) && !find_neighbour(dest, mac)) {
        sock = socket(AF_INET, SOCK_DGRAM, 0);
        if (sock < 0 || (source && bind(sock, (struct sockaddr *)&from, sizeof from) < 0)) {
            if (sock >= 0)
                close(sock);
            return ERROR_INVALID_PARAMETER;
        }
        sendto(sock, "", 0, 0, (struct sockaddr *)&to, sizeof to);
        close(sock);
        for (int wait = 0; wait < 30 && !find_neighbour(dest, mac); wait++)
            usleep(100000);
        if (!find_neighbour(dest, mac))
            return ERROR_BAD_NET_NAME;
    }
    *length = 6;
    return NO_ERROR;
}

/* Asks the kernel for the IPv6 neighbour on the interface; 1 when its entry holds a usable link address. */
static int find_neighbour6(const unsigned char *address, uint32_t index, unsigned char *mac)
{
    struct { struct nlmsghdr header; struct ndmsg neighbour; struct rtattr attribute; unsigned char dest[16]; } request = {
        .header = { .nlmsg_len = sizeof request, .nlmsg_type = RTM_GETNEIGH, .nlmsg_flags = NLM_F_REQUEST },
        .neighbour = { .ndm_family = AF_INET6, .ndm_ifindex = index },
        .attribute = { .rta_len = RTA_LENGTH(16), .rta_type = NDA_DST } };
    char reply[1024];
    struct nlmsghdr *header = (struct nlmsghdr *)reply;
    struct ndmsg *neighbour = NLMSG_DATA(header);
    int length;

    memcpy(request.dest, address, 16);
    length = netlink_request(&request, sizeof request, reply, sizeof reply);
    if (length < 0 || !NLMSG_OK(header, (unsigned int)length) || header->nlmsg_type != RTM_NEWNEIGH
        || !(neighbour->ndm_state & (NUD_REACHABLE | NUD_STALE | NUD_DELAY | NUD_PROBE | NUD_PERMANENT)))
        return 0;
    length = RTM_PAYLOAD(header);
    for (struct rtattr *attribute = (struct rtattr *)(neighbour + 1); RTA_OK(attribute, length); attribute = RTA_NEXT(attribute, length)) {
        if (attribute->rta_type == NDA_LLADDR && RTA_PAYLOAD(attribute) == 6) {
            memcpy(mac, RTA_DATA(attribute), 6);
            return 1;
        }
    }
    return 0;
}

/*
 * iphlpapi ResolveIpNetEntry2, for IPv6 neighbours: the link address of the row's Address on its InterfaceIndex. When
 * the kernel has no usable entry, an empty UDP datagram to the address makes it solicit the neighbour; the table is
 * then read again for up to three seconds. The kernel picks the source address.
 */
int ResolveIpNetEntry2(MIB_IPNET_ROW2 *row, const SOCKADDR_INET *source)
{
    struct sockaddr_in6 to = { .sin6_family = AF_INET6, .sin6_port = htons(9) };
    int sock;

    if (!row || row->Address.si_family != WIN32_AF_INET6)
        return ERROR_INVALID_PARAMETER;
    if (!find_neighbour6(row->Address.sin6_addr, row->InterfaceIndex, row->PhysicalAddress)) {
        memcpy(&to.sin6_addr, row->Address.sin6_addr, 16);
        to.sin6_scope_id = row->InterfaceIndex;
        sock = socket(AF_INET6, SOCK_DGRAM, 0);
        if (sock < 0)
            return ERROR_INVALID_PARAMETER;
        sendto(sock, "", 0, 0, (struct sockaddr *)&to, sizeof to);
        close(sock);
        for (int wait = 0; wait < 30 && !find_neighbour6(row->Address.sin6_addr, row->InterfaceIndex, row->PhysicalAddress); wait++)
            usleep(100000);
        if (!find_neighbour6(row->Address.sin6_addr, row->InterfaceIndex, row->PhysicalAddress))
            return ERROR_BAD_NET_NAME;
    }
    row->PhysicalAddressLength = 6;
    row->State = NL_NEIGHBOR_STATE_REACHABLE;
    return NO_ERROR;
}

/* kernel32 LoadLibrary: Npcap's Packet.dll stands for this machine's libpcap; other names load as given. */
void *LoadLibrary(const char *name)
{
    const char *base = name ? strrchr(name, '\\') : NULL;

    base = base ? base + 1 : name;
    return base ? dlopen(strcasecmp(base, "Packet.dll") == 0 ? "libpcap.so.0.8" : name, RTLD_NOW) : NULL;
}

/* kernel32 GetConsoleWindow: the process's terminal (its device number), NULL when output is no terminal. */
void *GetConsoleWindow(void)
{
    struct stat st;

    return isatty(STDOUT_FILENO) && fstat(STDOUT_FILENO, &st) == 0 ? (void *)(uintptr_t)st.st_rdev : NULL;
}

/* user32 GetSystemMenu: a terminal has no window menu, so there is no handle. */
void *GetSystemMenu(void *window, int revert)
{
    return NULL;
}

/* user32 DeleteMenu: without a menu nothing is deleted, which Win32 reports as 0. */
int DeleteMenu(void *menu, int position, int flags)
{
    return 0;
}
