/* Stand-in for TrafficStatistics.dll (a native packet counter): counts the real bytes of the IPv4 packets to and from
 * one address, as SessionLiveDetector.cs declares it. Linux: a packet socket (needs root, or CAP_NET_RAW; without it
 * StartCapture returns 0). MATETRANS_CAPTURE_IF names the one interface to capture on (default: all); StartCapture
 * returns 0 when there is no such interface, as the capture driver does without its adapter. The build compiles it into
 * the output folder as libTrafficStatistics.so. */
#include <arpa/inet.h>
#include <linux/if_packet.h>
#include <net/ethernet.h>
#include <net/if.h>
#include <netinet/ip.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <unistd.h>

static volatile int g_fd = -1;
static uint32_t g_addr;

/* addr is in network byte order; timeoutMs bounds each wait for a packet, so RunLoop sees StopCapture in time. */
int StartCapture(uint32_t addr, int timeoutMs)
{
    int fd = socket(AF_PACKET, SOCK_DGRAM, htons(ETH_P_IP));
    if (fd < 0)
        return 0;
    const char *name = getenv("MATETRANS_CAPTURE_IF");
    struct sockaddr_ll at = { .sll_family = AF_PACKET, .sll_protocol = htons(ETH_P_IP), .sll_ifindex = name ? (int)if_nametoindex(name) : 0 };
    if ((name && !at.sll_ifindex) || bind(fd, (struct sockaddr *)&at, sizeof at) < 0) {
        close(fd);
        return 0;
    }
    struct timeval tv = { timeoutMs / 1000, (timeoutMs % 1000) * 1000 };
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    int size = 8 << 20; /* a capture driver's buffer, so that bursts are not dropped */
    setsockopt(fd, SOL_SOCKET, SO_RCVBUFFORCE, &size, sizeof size);
    g_addr = addr;
    g_fd = fd;
    return 1;
}

void StopCapture(void)
{
    g_fd = -1;
}

/* Blocks until StopCapture (or a new StartCapture), handing the size of each matching packet to cb. */
void RunLoop(void (*cb)(uint64_t bytes))
{
    int fd = g_fd, lo = if_nametoindex("lo");
    unsigned char buf[65536];
    while (fd >= 0 && g_fd == fd) {
        struct sockaddr_ll from;
        socklen_t len = sizeof from;
        ssize_t n = recvfrom(fd, buf, sizeof buf, 0, (struct sockaddr *)&from, &len);
        const struct iphdr *ip = (const struct iphdr *)buf;
        /* On loopback each packet passes twice (out and in): count it once. */
        if (n < (ssize_t)sizeof *ip || (from.sll_ifindex == lo && from.sll_pkttype == PACKET_OUTGOING))
            continue;
        if (ip->saddr == g_addr || ip->daddr == g_addr)
            cb((uint64_t)n);
    }
    if (fd >= 0)
        close(fd);
}
