/*
 * Stand-in for the Windows DLLs that the project P/Invokes (iphlpapi.dll, kernel32.dll, user32.dll),
 * built as libwinstubs.so and mapped by Mono's dllmap. The iphlpapi calls answer from Linux's own tables:
 * routes (the kernel's route lookup over netlink), neighbours (/proc/net/arp) and interface indexes (the kernel's, which Mono's
 * NetworkInterface reports). IPv4 addresses are passed as Win32 passes them: network byte order in memory.
 */
#include <arpa/inet.h>
#include <dlfcn.h>
#include <ifaddrs.h>
#include <linux/if_packet.h>
#include <net/if_arp.h>
#include <net/if.h>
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
    int sock = socket(AF_NETLINK, SOCK_RAW | SOCK_CLOEXEC, NETLINK_ROUTE), length = -1;

    if (!row)
        return ERROR_INVALID_PARAMETER;
    memset(row, 0, sizeof *row);
    if (sock >= 0 && send(sock, &request, sizeof request, 0) == sizeof request)
        length = recv(sock, reply, sizeof reply, 0);
    if (sock >= 0)
        close(sock);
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
