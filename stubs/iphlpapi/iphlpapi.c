/* Stand-in for Windows' iphlpapi.dll: GetBestInterface, the one routing function TelsaNo's NetworkInformation calls. */
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_FOUND 1168
#define ERROR_NETWORK_UNREACHABLE 1231

/* The index of the interface a packet to destAddr (IPv4, network byte order) leaves by: the kernel picks the source
   address of a connected UDP socket by its routes, and the interface owning that address is the one. */
int GetBestInterface(unsigned int destAddr, unsigned int *pdwBestIfIndex)
{
    struct sockaddr_in dest = { .sin_family = AF_INET, .sin_port = htons(9), .sin_addr.s_addr = destAddr }, local;
    socklen_t length = sizeof local;
    struct ifaddrs *list, *entry;
    int result = ERROR_NOT_FOUND;

    if (!pdwBestIfIndex)
        return ERROR_INVALID_PARAMETER;
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    if (s < 0 || connect(s, (struct sockaddr *)&dest, sizeof dest) < 0 || getsockname(s, (struct sockaddr *)&local, &length) < 0) {
        if (s >= 0)
            close(s);
        return ERROR_NETWORK_UNREACHABLE;
    }
    close(s);
    if (getifaddrs(&list) < 0)
        return ERROR_NOT_FOUND;
    for (entry = list; entry; entry = entry->ifa_next) {
        if (entry->ifa_addr && entry->ifa_addr->sa_family == AF_INET &&
            ((struct sockaddr_in *)entry->ifa_addr)->sin_addr.s_addr == local.sin_addr.s_addr) {
            *pdwBestIfIndex = if_nametoindex(entry->ifa_name);
            result = *pdwBestIfIndex ? NO_ERROR : ERROR_NOT_FOUND;
            break;
        }
    }
    freeifaddrs(list);
    return result;
}
