/* Stand-in for EAPDM32.dll, the settings API of Epson's APD printer driver, which cannot be had here.
   Written from the P/Invoke declarations and comments in src/EAPDM32toCs/src/APDDM.cs: it keeps
   a printer's settings in memory, per handle and per queue name. Built by EAPDM32.targets. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define ERROR_SUCCESS 0x00
#define ERROR_INVALID_HANDLE 0x06
#define ERROR_BAD_COMMAND 0x16
#define ERROR_INVALID_PARAMETER 0x57
#define ERROR_INCORRECT_SIZE 0x5B6
#define APD_DM_ATTRIBUTE_MASK 0xF000
#define APD_DM_ATTRIBUTE_ENUM_STRING 0x1000
#define APD_DM_ATTRIBUTE_GET_STRING 0x2000
#define APD_OPEN_SYSTEM_DEFAULT 1
#define APD_OPEN_INPUT_DM 3
#define NAME_SLOT 16
#define DEVMODEW_SIZE 220

typedef struct {
    uint32_t item, count;
    uint32_t values[4];
    char16_t names[4][NAME_SLOT];
} Setting;

/* The settings for which APDDM.cs names values; the first value of each is its factory default. */
static const Setting settings[] = {
    {0x0000000C, 4, {0, 1, 2, 3}, {u"None", u"Top", u"Bottom", u"Both"}},      /* APD_DM_PAPERSAVE */
    {0x0000000E, 3, {0, 1, 2}, {u"None", u"mm", u"inch"}},                     /* APD_DM_INPUT_UNIT */
    {0x00000011, 2, {0, 1}, {u"None", u"Able"}},                               /* APD_DM_FEED_AFTER_CUT */
    {0x00000012, 2, {0, 1}, {u"None", u"Able"}},                               /* APD_DM_REPLACEFONT */
    {0x00010001, 4, {0, 90, 180, 270}, {u"0 deg", u"90 deg", u"180 deg", u"270 deg"}}, /* APD_DM_ROTATE180 */
};
#define SETTINGS (sizeof settings / sizeof settings[0])

/* An open handle, or a queue's saved values. */
typedef struct Node {
    struct Node *next;
    uintptr_t id;
    char *queue;
    uint32_t values[SETTINGS];
} Node;

static Node *handles, *saved;
static uintptr_t last_id;

/* The link that points at the open handle h, or at NULL when h is not open. */
static Node **handle_link(void *h)
{
    Node **p = &handles;
    while (*p && (*p)->id != (uintptr_t)h)
        p = &(*p)->next;
    return p;
}

static Node *find_handle(void *h)
{
    return *handle_link(h);
}

static Node *find_saved(const char *queue)
{
    for (Node *n = saved; n; n = n->next)
        if (strcmp(n->queue, queue) == 0)
            return n;
    return NULL;
}

static int find_setting(uint32_t item)
{
    for (int i = 0; i < (int)SETTINGS; i++)
        if (settings[i].item == item)
            return i;
    return -1;
}

static int find_value(const Setting *s, uint32_t value)
{
    for (int i = 0; i < (int)s->count; i++)
        if (s->values[i] == value)
            return i;
    return -1;
}

uint32_t APDDM_OpenW(const char *name, uint32_t type, void *dm, void **handle)
{
    (void)dm; /* not used in this version, as APDDM.cs says */
    if (name == NULL || *name == '\0' || type < APD_OPEN_SYSTEM_DEFAULT || type > APD_OPEN_INPUT_DM)
        return ERROR_INVALID_PARAMETER;
    Node *n = calloc(1, sizeof *n);
    n->id = ++last_id;
    n->queue = strdup(name);
    for (int i = 0; i < (int)SETTINGS; i++)
        n->values[i] = settings[i].values[0];
    Node *s = find_saved(name);
    if (s && (type == APD_OPEN_SYSTEM_DEFAULT || type == APD_OPEN_INPUT_DM))
        memcpy(n->values, s->values, sizeof n->values);
    n->next = handles;
    handles = n;
    *handle = (void *)n->id;
    return ERROR_SUCCESS;
}

uint32_t APDDM_GetRange(void *h, uint32_t cmd, const void **param, uint32_t *count, uint32_t *size)
{
    if (!find_handle(h))
        return ERROR_INVALID_HANDLE;
    int enum_string = (cmd & APD_DM_ATTRIBUTE_MASK) == APD_DM_ATTRIBUTE_ENUM_STRING;
    int i = find_setting(enum_string ? cmd & ~APD_DM_ATTRIBUTE_MASK : cmd);
    if (i < 0)
        return ERROR_BAD_COMMAND;
    *param = enum_string ? (const void *)settings[i].names : (const void *)settings[i].values;
    *count = settings[i].count;
    *size = enum_string ? sizeof settings[i].names[0] : sizeof(uint32_t);
    return ERROR_SUCCESS;
}

uint32_t APDDM_GetData(void *h, uint32_t cmd, const void **param, uint32_t *size)
{
    Node *n = find_handle(h);
    if (!n)
        return ERROR_INVALID_HANDLE;
    if ((cmd & APD_DM_ATTRIBUTE_MASK) != APD_DM_ATTRIBUTE_GET_STRING) {
        int i = find_setting(cmd);
        if (i < 0)
            return ERROR_BAD_COMMAND;
        *param = &n->values[i];
        *size = sizeof(uint32_t);
        return ERROR_SUCCESS;
    }
    /* GET_STRING_COMMAND_ID: MAKELONG(item, value) | APD_DM_ATTRIBUTE_GET_STRING */
    int i = find_setting(cmd & 0xFFFF & ~APD_DM_ATTRIBUTE_MASK);
    if (i < 0)
        return ERROR_BAD_COMMAND;
    int v = find_value(&settings[i], cmd >> 16);
    if (v < 0)
        return ERROR_INVALID_PARAMETER;
    const char16_t *name = settings[i].names[v];
    size_t length = 0;
    while (name[length])
        length++;
    *param = name;
    *size = (uint32_t)((length + 1) * sizeof(char16_t));
    return ERROR_SUCCESS;
}

uint32_t APDDM_SetData(void *h, uint32_t cmd, const void *param, uint32_t size)
{
    Node *n = find_handle(h);
    if (!n)
        return ERROR_INVALID_HANDLE;
    if (cmd == 0) { /* save all of the handle's values as the queue's */
        Node *s = find_saved(n->queue);
        if (!s) {
            s = calloc(1, sizeof *s);
            s->queue = strdup(n->queue);
            s->next = saved;
            saved = s;
        }
        memcpy(s->values, n->values, sizeof s->values);
        return ERROR_SUCCESS;
    }
    int i = find_setting(cmd);
    if (i < 0)
        return ERROR_BAD_COMMAND;
    if (size != sizeof(uint32_t))
        return ERROR_INCORRECT_SIZE;
    if (param == NULL || find_value(&settings[i], *(const uint32_t *)param) < 0)
        return ERROR_INVALID_PARAMETER;
    n->values[i] = *(const uint32_t *)param;
    return ERROR_SUCCESS;
}

uint32_t APDDM_GetDevModeW(void *h, void *dm, uint32_t *size)
{
    Node *n = find_handle(h);
    if (!n)
        return ERROR_INVALID_HANDLE;
    *size = DEVMODEW_SIZE + sizeof n->values;
    if (dm == NULL)
        return ERROR_SUCCESS;
    uint8_t *out = dm;
    memset(out, 0, DEVMODEW_SIZE);
    /* dmDeviceName: WCHAR[32], the queue name in UTF-16, 31 characters at most */
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    char *in = n->queue, *name = (char *)out;
    size_t in_left = strlen(in), out_left = 31 * sizeof(char16_t);
    iconv(cd, &in, &in_left, &name, &out_left);
    iconv_close(cd);
    uint16_t header[] = {0x0401, 0, DEVMODEW_SIZE, sizeof n->values}; /* spec, driver version, size, extra */
    memcpy(out + 64, header, sizeof header);
    memcpy(out + DEVMODEW_SIZE, n->values, sizeof n->values);
    return ERROR_SUCCESS;
}

uint32_t APDDM_Close(void *h)
{
    Node **p = handle_link(h), *n = *p;
    if (!n)
        return ERROR_INVALID_HANDLE;
    *p = n->next;
    free(n->queue);
    free(n);
    return ERROR_SUCCESS;
}
