/*
 * Stand-in for nfsdk.dll, the network filter driver library that 003_nfapinet loads. No driver or
 * device is behind it: it keeps plain state (registered drivers, the handler table, connections,
 * byte counts, flow controls and rule lists) so that what comes back follows from the calls made.
 * The test project builds it with gcc to nfsdk.dll beside the test binaries.
 * Struct layouts and signatures follow 003_nfapinet's structs and delegates.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef enum { NF_STATUS_SUCCESS = 0, NF_STATUS_FAIL = -1 } NF_STATUS;

#define ADDRESS_LENGTH 28
#define RULE_ADDRESS_LENGTH 16
#define MAX_CONNECTIONS 1024
#define MAX_FLOW_CONTROLS 256
#define STANDIN_DRIVER_TYPE 1

typedef struct { uint32_t processId; uint8_t direction; uint8_t localAddress[ADDRESS_LENGTH]; uint8_t remoteAddress[ADDRESS_LENGTH]; } NF_TCP_CONN_INFO;
typedef struct { uint32_t processId; uint8_t localAddress[ADDRESS_LENGTH]; } NF_UDP_CONN_INFO;
typedef struct { uint32_t processId; uint8_t localAddress[ADDRESS_LENGTH]; uint8_t remoteAddress[ADDRESS_LENGTH]; } NF_UDP_CONN_REQUEST;
typedef struct { uint16_t ip_family; uint32_t ipHeaderSize; } NF_IP_PACKET_OPTIONS;
typedef struct { uint64_t inLimit; uint64_t outLimit; } NF_FLOWCTL_DATA;
typedef struct { uint64_t inBytes; uint64_t outBytes; } NF_FLOWCTL_STAT;
typedef struct
{
    uint8_t localIpAddress[RULE_ADDRESS_LENGTH];
    uint8_t localIpAddressMask[RULE_ADDRESS_LENGTH];
    uint8_t remoteIpAddress[RULE_ADDRESS_LENGTH];
    uint8_t remoteIpAddressMask[RULE_ADDRESS_LENGTH];
} NF_RULE, NF_RULE_EX;
typedef struct
{
    uint8_t localIpAddress[RULE_ADDRESS_LENGTH];
    uint8_t localIpAddressMask[RULE_ADDRESS_LENGTH];
    uint8_t newLocalIpAddress[RULE_ADDRESS_LENGTH];
} NF_BINDING_RULE;

/* The handler table, in NF_EventHandlerInternal's order. */
typedef struct
{
    void (*threadStart)(void);
    void (*threadEnd)(void);
    void (*tcpConnectRequest)(uint64_t id, NF_TCP_CONN_INFO *pConnInfo);
    void (*tcpConnected)(uint64_t id, NF_TCP_CONN_INFO connInfo);
    void (*tcpClosed)(uint64_t id, NF_TCP_CONN_INFO connInfo);
    void (*tcpReceive)(uint64_t id, const char *buf, int len);
    void (*tcpSend)(uint64_t id, const char *buf, int len);
    void (*tcpCanReceive)(uint64_t id);
    void (*tcpCanSend)(uint64_t id);
    void (*udpCreated)(uint64_t id, NF_UDP_CONN_INFO connInfo);
    void (*udpConnectRequest)(uint64_t id, NF_UDP_CONN_REQUEST *pConnReq);
    void (*udpClosed)(uint64_t id, NF_UDP_CONN_INFO connInfo);
    void (*udpReceive)(uint64_t id, const unsigned char *remoteAddress, const char *buf, int len, void *options);
    void (*udpSend)(uint64_t id, const unsigned char *remoteAddress, const char *buf, int len, void *options);
    void (*udpCanReceive)(uint64_t id);
    void (*udpCanSend)(uint64_t id);
} NF_EventHandler;

typedef struct
{
    int used;
    int tcp;
    uint64_t id;
    NF_TCP_CONN_INFO tcpInfo;
    NF_UDP_CONN_INFO udpInfo;
    uint32_t fcHandle;
    NF_FLOWCTL_STAT stat;
} CONNECTION;

typedef struct { int used; NF_FLOWCTL_DATA data; } FLOW_CONTROL;

/* A growing array of fixed-size items. */
typedef struct { unsigned char *items; int count; size_t size; } LIST;

typedef struct { char name[256]; } DRIVER_NAME;

static LIST drivers = { NULL, 0, sizeof(DRIVER_NAME) };
static LIST rules = { NULL, 0, sizeof(NF_RULE) };
static LIST rulesEx = { NULL, 0, sizeof(NF_RULE_EX) };
static LIST bindingRules = { NULL, 0, sizeof(NF_BINDING_RULE) };
static NF_EventHandler *eventHandler;
static CONNECTION connections[MAX_CONNECTIONS];
static FLOW_CONTROL flowControls[MAX_FLOW_CONTROLS + 1]; /* handle 0 is never handed out */
static uint32_t tcpTimeout;
static uint32_t optionThreads;
static uint32_t optionFlags;

static NF_STATUS status(int ok)
{
    return ok ? NF_STATUS_SUCCESS : NF_STATUS_FAIL;
}

static int list_insert(LIST *list, const void *item, int toHead)
{
    unsigned char *items = realloc(list->items, (list->count + 1) * list->size);
    if (items == NULL)
        return 0;
    list->items = items;
    if (toHead)
        memmove(items + list->size, items, list->count * list->size);
    memcpy(items + (toHead ? 0 : list->count * list->size), item, list->size);
    list->count++;
    return 1;
}

static void list_clear(LIST *list)
{
    free(list->items);
    list->items = NULL;
    list->count = 0;
}

static int list_replace(LIST *list, const void *items, int count)
{
    int i;
    if (count < 0 || (count > 0 && items == NULL))
        return 0;
    list_clear(list);
    for (i = 0; i < count; i++)
        if (!list_insert(list, (const unsigned char *)items + i * list->size, 0))
            return 0;
    return 1;
}

static int find_driver(const char *name)
{
    int i;
    for (i = 0; name != NULL && i < drivers.count; i++)
        if (strcmp(((DRIVER_NAME *)drivers.items)[i].name, name) == 0)
            return i;
    return -1;
}

static CONNECTION *find_connection(int tcp, uint64_t id)
{
    int i;
    for (i = 0; i < MAX_CONNECTIONS; i++)
        if (connections[i].used && connections[i].tcp == tcp && connections[i].id == id)
            return &connections[i];
    return NULL;
}

/* Returns the connection with this id, new and zeroed if there was none; NULL when the table is full. */
static CONNECTION *add_connection(int tcp, uint64_t id)
{
    int i;
    CONNECTION *c = find_connection(tcp, id);
    if (c != NULL)
        return c;
    for (i = 0; i < MAX_CONNECTIONS; i++)
    {
        if (!connections[i].used)
        {
            memset(&connections[i], 0, sizeof(CONNECTION));
            connections[i].used = 1;
            connections[i].tcp = tcp;
            connections[i].id = id;
            return &connections[i];
        }
    }
    return NULL;
}

static NF_STATUS remove_connection(int tcp, uint64_t id)
{
    CONNECTION *c = find_connection(tcp, id);
    if (c == NULL)
        return NF_STATUS_FAIL;
    c->used = 0;
    return NF_STATUS_SUCCESS;
}

static NF_STATUS count_bytes(int tcp, uint64_t id, int received, int len)
{
    CONNECTION *c = find_connection(tcp, id);
    if (c == NULL)
        return NF_STATUS_FAIL;
    if (received)
        c->stat.inBytes += (uint64_t)len;
    else
        c->stat.outBytes += (uint64_t)len;
    return NF_STATUS_SUCCESS;
}

static NF_STATUS get_stat(int tcp, uint64_t id, NF_FLOWCTL_STAT *pStat)
{
    CONNECTION *c = find_connection(tcp, id);
    if (c == NULL || pStat == NULL)
        return NF_STATUS_FAIL;
    *pStat = c->stat;
    return NF_STATUS_SUCCESS;
}

static FLOW_CONTROL *find_flow_control(uint32_t handle)
{
    if (handle == 0 || handle > MAX_FLOW_CONTROLS || !flowControls[handle].used)
        return NULL;
    return &flowControls[handle];
}

static NF_STATUS bind_flow_control(int tcp, uint64_t id, uint32_t handle)
{
    CONNECTION *c = find_connection(tcp, id);
    if (c == NULL || find_flow_control(handle) == NULL)
        return NF_STATUS_FAIL;
    c->fcHandle = handle;
    return NF_STATUS_SUCCESS;
}

/* Writes the name in /proc/<pid>/comm to buf as UTF-16, decoding its UTF-8. */
static int process_name(uint32_t processId, uint16_t *buf, int len)
{
    char path[64];
    unsigned char name[256];
    size_t n, i = 0;
    int j = 0;
    FILE *f;

    if (buf == NULL || len <= 0)
        return 0;
    snprintf(path, sizeof(path), "/proc/%u/comm", processId);
    f = fopen(path, "r");
    if (f == NULL)
        return 0;
    n = fread(name, 1, sizeof(name), f);
    fclose(f);
    while (n > 0 && name[n - 1] == '\n')
        n--;

    while (i < n)
    {
        unsigned char c = name[i++];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        uint32_t cp = c & (extra ? 0x7F >> (extra + 1) : 0x7F);
        for (; extra > 0 && i < n; extra--)
            cp = (cp << 6) | (name[i++] & 0x3F);
        if (cp > 0xFFFF)
        {
            if (j + 2 > len - 1)
                break;
            cp -= 0x10000;
            buf[j++] = (uint16_t)(0xD800 | (cp >> 10));
            buf[j++] = (uint16_t)(0xDC00 | (cp & 0x3FF));
        }
        else
        {
            if (j + 1 > len - 1)
                break;
            buf[j++] = (uint16_t)cp;
        }
    }
    buf[j] = 0;
    return 1;
}

/* The protocol-filter layer's own handler table. */
static void pf_thread(void) {}
static void pf_tcpConnectRequest(uint64_t id, NF_TCP_CONN_INFO *pConnInfo) { (void)id; (void)pConnInfo; }
static void pf_tcpConnected(uint64_t id, NF_TCP_CONN_INFO connInfo)
{
    CONNECTION *c = add_connection(1, id);
    if (c != NULL)
        c->tcpInfo = connInfo;
}
static void pf_tcpClosed(uint64_t id, NF_TCP_CONN_INFO connInfo) { (void)connInfo; remove_connection(1, id); }
static void pf_tcpData(uint64_t id, const char *buf, int len) { (void)id; (void)buf; (void)len; }
static void pf_connectionId(uint64_t id) { (void)id; }
static void pf_udpCreated(uint64_t id, NF_UDP_CONN_INFO connInfo)
{
    CONNECTION *c = add_connection(0, id);
    if (c != NULL)
        c->udpInfo = connInfo;
}
static void pf_udpConnectRequest(uint64_t id, NF_UDP_CONN_REQUEST *pConnReq) { (void)id; (void)pConnReq; }
static void pf_udpClosed(uint64_t id, NF_UDP_CONN_INFO connInfo) { (void)connInfo; remove_connection(0, id); }
static void pf_udpData(uint64_t id, const unsigned char *remoteAddress, const char *buf, int len, void *options)
{
    (void)id; (void)remoteAddress; (void)buf; (void)len; (void)options;
}

static NF_EventHandler protocolFilters = {
    pf_thread, pf_thread,
    pf_tcpConnectRequest, pf_tcpConnected, pf_tcpClosed, pf_tcpData, pf_tcpData, pf_connectionId, pf_connectionId,
    pf_udpCreated, pf_udpConnectRequest, pf_udpClosed, pf_udpData, pf_udpData, pf_connectionId, pf_connectionId
};

/* Driver lifecycle */

NF_STATUS nfsdk_registerDriver(const char *driverName)
{
    DRIVER_NAME entry;
    if (driverName == NULL || strlen(driverName) >= sizeof(entry.name))
        return NF_STATUS_FAIL;
    if (find_driver(driverName) >= 0)
        return NF_STATUS_SUCCESS;
    memset(&entry, 0, sizeof(entry));
    strcpy(entry.name, driverName);
    return status(list_insert(&drivers, &entry, 0));
}

NF_STATUS nfsdk_registerDriverEx(const char *driverName, const char *driverPath)
{
    if (driverPath == NULL || access(driverPath, F_OK) != 0)
        return NF_STATUS_FAIL;
    return nfsdk_registerDriver(driverName);
}

NF_STATUS nfsdk_unRegisterDriver(const char *driverName)
{
    int i = find_driver(driverName);
    if (i < 0)
        return NF_STATUS_FAIL;
    memmove(drivers.items + i * drivers.size, drivers.items + (i + 1) * drivers.size, (drivers.count - i - 1) * drivers.size);
    drivers.count--;
    return NF_STATUS_SUCCESS;
}

NF_STATUS nfsdk_init(const char *driverName, NF_EventHandler *pHandler)
{
    if (pHandler == NULL || find_driver(driverName) < 0)
        return NF_STATUS_FAIL;
    eventHandler = pHandler;
    if (eventHandler->threadStart != NULL)
        eventHandler->threadStart();
    return NF_STATUS_SUCCESS;
}

void nfsdk_free(void)
{
    if (eventHandler == NULL)
        return;
    if (eventHandler->threadEnd != NULL)
        eventHandler->threadEnd();
    eventHandler = NULL;
}

void *pfc_getNFEventHandler(void)
{
    return &protocolFilters;
}

void nfsdk_setOptions(uint32_t nThreads, uint32_t flags)
{
    optionThreads = nThreads;
    optionFlags = flags;
}

uint32_t nfsdk_setTCPTimeout(uint32_t timeout)
{
    uint32_t previous = tcpTimeout;
    tcpTimeout = timeout;
    return previous;
}

uint32_t nfsdk_getDriverType(void)
{
    return STANDIN_DRIVER_TYPE;
}

void nfsdk_adjustProcessPriviledges(void) {}

NF_STATUS nfsdk_clearUdpHashes(void)
{
    return NF_STATUS_SUCCESS;
}

/* Connections */

NF_STATUS nfsdk_completeTCPConnectRequest(uint64_t id, NF_TCP_CONN_INFO *pConnInfo)
{
    CONNECTION *c = pConnInfo == NULL ? NULL : add_connection(1, id);
    if (c == NULL)
        return NF_STATUS_FAIL;
    c->tcpInfo = *pConnInfo;
    return NF_STATUS_SUCCESS;
}

NF_STATUS nfsdk_completeUDPConnectRequest(uint64_t id, NF_UDP_CONN_REQUEST *pConnReq)
{
    CONNECTION *c = pConnReq == NULL ? NULL : add_connection(0, id);
    if (c == NULL)
        return NF_STATUS_FAIL;
    c->udpInfo.processId = pConnReq->processId;
    memcpy(c->udpInfo.localAddress, pConnReq->localAddress, ADDRESS_LENGTH);
    return NF_STATUS_SUCCESS;
}

NF_STATUS nfsdk_getTCPConnInfo(uint64_t id, NF_TCP_CONN_INFO *pConnInfo)
{
    CONNECTION *c = find_connection(1, id);
    if (c == NULL || pConnInfo == NULL)
        return NF_STATUS_FAIL;
    *pConnInfo = c->tcpInfo;
    return NF_STATUS_SUCCESS;
}

NF_STATUS nfsdk_getUDPConnInfo(uint64_t id, NF_UDP_CONN_INFO *pConnInfo)
{
    CONNECTION *c = find_connection(0, id);
    if (c == NULL || pConnInfo == NULL)
        return NF_STATUS_FAIL;
    *pConnInfo = c->udpInfo;
    return NF_STATUS_SUCCESS;
}

NF_STATUS nfsdk_tcpClose(uint64_t id)
{
    return remove_connection(1, id);
}

/* Calls that only need a known connection. */

NF_STATUS nfsdk_tcpSetConnectionState(uint64_t id, int suspended)
{
    (void)suspended;
    return status(find_connection(1, id) != NULL);
}

NF_STATUS nfsdk_udpSetConnectionState(uint64_t id, int suspended)
{
    (void)suspended;
    return status(find_connection(0, id) != NULL);
}

NF_STATUS nfsdk_tcpDisableFiltering(uint64_t id)
{
    return status(find_connection(1, id) != NULL);
}

NF_STATUS nfsdk_udpDisableFiltering(uint64_t id)
{
    return status(find_connection(0, id) != NULL);
}

NF_STATUS nfsdk_tcpSetSockOpt(uint64_t id, int optname, const void *optval, int optlen)
{
    (void)optname; (void)optval; (void)optlen;
    return status(find_connection(1, id) != NULL);
}

/* Data */

NF_STATUS nfsdk_tcpPostSend(uint64_t id, const char *buf, int len)
{
    (void)buf;
    return count_bytes(1, id, 0, len);
}

NF_STATUS nfsdk_tcpPostReceive(uint64_t id, const char *buf, int len)
{
    (void)buf;
    return count_bytes(1, id, 1, len);
}

NF_STATUS nfsdk_udpPostSend(uint64_t id, const unsigned char *remoteAddress, const char *buf, int len, void *options)
{
    (void)remoteAddress; (void)buf; (void)options;
    return count_bytes(0, id, 0, len);
}

NF_STATUS nfsdk_udpPostReceive(uint64_t id, const unsigned char *remoteAddress, const char *buf, int len, void *options)
{
    (void)remoteAddress; (void)buf; (void)options;
    return count_bytes(0, id, 1, len);
}

NF_STATUS nfsdk_ipPostSend(const char *buf, int len, NF_IP_PACKET_OPTIONS *options)
{
    (void)buf; (void)len; (void)options;
    return NF_STATUS_SUCCESS;
}

NF_STATUS nfsdk_ipPostReceive(const char *buf, int len, NF_IP_PACKET_OPTIONS *options)
{
    (void)buf; (void)len; (void)options;
    return NF_STATUS_SUCCESS;
}

NF_STATUS nfsdk_getTCPStat(uint64_t id, NF_FLOWCTL_STAT *pStat)
{
    return get_stat(1, id, pStat);
}

NF_STATUS nfsdk_getUDPStat(uint64_t id, NF_FLOWCTL_STAT *pStat)
{
    return get_stat(0, id, pStat);
}

/* Flow control */

NF_STATUS nfsdk_addFlowCtl(NF_FLOWCTL_DATA *pData, uint32_t *pFcHandle)
{
    uint32_t handle;
    if (pData == NULL || pFcHandle == NULL)
        return NF_STATUS_FAIL;
    for (handle = 1; handle <= MAX_FLOW_CONTROLS; handle++)
    {
        if (!flowControls[handle].used)
        {
            flowControls[handle].used = 1;
            flowControls[handle].data = *pData;
            *pFcHandle = handle;
            return NF_STATUS_SUCCESS;
        }
    }
    return NF_STATUS_FAIL;
}

NF_STATUS nfsdk_modifyFlowCtl(uint32_t fcHandle, NF_FLOWCTL_DATA *pData)
{
    FLOW_CONTROL *fc = find_flow_control(fcHandle);
    if (fc == NULL || pData == NULL)
        return NF_STATUS_FAIL;
    fc->data = *pData;
    return NF_STATUS_SUCCESS;
}

NF_STATUS nfsdk_deleteFlowCtl(uint32_t fcHandle)
{
    int i;
    FLOW_CONTROL *fc = find_flow_control(fcHandle);
    if (fc == NULL)
        return NF_STATUS_FAIL;
    fc->used = 0;
    for (i = 0; i < MAX_CONNECTIONS; i++)
        if (connections[i].fcHandle == fcHandle)
            connections[i].fcHandle = 0;
    return NF_STATUS_SUCCESS;
}

NF_STATUS nfsdk_setTCPFlowCtl(uint64_t id, uint32_t fcHandle)
{
    return bind_flow_control(1, id, fcHandle);
}

NF_STATUS nfsdk_setUDPFlowCtl(uint64_t id, uint32_t fcHandle)
{
    return bind_flow_control(0, id, fcHandle);
}

NF_STATUS nfsdk_getFlowCtlStat(uint32_t fcHandle, NF_FLOWCTL_STAT *pStat)
{
    int i;
    if (find_flow_control(fcHandle) == NULL || pStat == NULL)
        return NF_STATUS_FAIL;
    memset(pStat, 0, sizeof(*pStat));
    for (i = 0; i < MAX_CONNECTIONS; i++)
    {
        if (connections[i].used && connections[i].fcHandle == fcHandle)
        {
            pStat->inBytes += connections[i].stat.inBytes;
            pStat->outBytes += connections[i].stat.outBytes;
        }
    }
    return NF_STATUS_SUCCESS;
}

/* Rules */

NF_STATUS nfsdk_addRule(NF_RULE *pRule, int toHead)
{
    return status(pRule != NULL && list_insert(&rules, pRule, toHead));
}

NF_STATUS nfsdk_addRuleEx(NF_RULE_EX *pRule, int toHead)
{
    return status(pRule != NULL && list_insert(&rulesEx, pRule, toHead));
}

NF_STATUS nfsdk_setRules(NF_RULE *pRules, int count)
{
    return status(list_replace(&rules, pRules, count));
}

NF_STATUS nfsdk_setRulesEx(NF_RULE_EX *pRules, int count)
{
    return status(list_replace(&rulesEx, pRules, count));
}

NF_STATUS nfsdk_deleteRules(void)
{
    list_clear(&rules);
    list_clear(&rulesEx);
    return NF_STATUS_SUCCESS;
}

NF_STATUS nfsdk_addBindingRule(NF_BINDING_RULE *pRule, int toHead)
{
    return status(pRule != NULL && list_insert(&bindingRules, pRule, toHead));
}

NF_STATUS nfsdk_deleteBindingRules(void)
{
    list_clear(&bindingRules);
    return NF_STATUS_SUCCESS;
}

int nfsdk_getProcessNameW(uint32_t processId, uint16_t *buf, int len)
{
    return process_name(processId, buf, len);
}

int nfsdk_getProcessNameFromKernel(uint32_t processId, uint16_t *buf, int len)
{
    return process_name(processId, buf, len);
}
