/*
 * Stand-in for the card in its reader, the card maker's native library OTSCard64.dll and the
 * advapi32 smart card crypto provider calls, which these machines lack. Built by card.targets
 * into the output folder as OTSCard64.dll and, the same library, as advapi32.dll.
 *
 * The card is a text file: the path in OTSCARD_CARD, else card.txt in the current folder. Every
 * call reads it and a call that changes the card writes it back; no file means no card. Lines
 * key=value: reader, pin, mode (AGILE or COMPATIBILITY), pkcs11 (0 or 1), cache (clean or stale),
 * and one container line a key container. Codes are CommonReturnCode's numbers.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { OK = 0, FAILED = 1, E_INVALIDARG = 3 };
enum { MAXCONTAINERS = 64, MAXTEXT = 256 };

struct card {
    char reader[MAXTEXT], pin[MAXTEXT], mode[MAXTEXT];
    int pkcs11, stale, containers;
    char container[MAXCONTAINERS][MAXTEXT];
};

static const char *card_path(void)
{
    const char *path = getenv("OTSCARD_CARD");
    return path && *path ? path : "card.txt";
}

static void copy_text(char *to, const char *from)
{
    snprintf(to, MAXTEXT, "%s", from);
}

/* Reads the card; 0 when there is none. */
static int read_card(struct card *card)
{
    char line[2 * MAXTEXT];
    FILE *file = fopen(card_path(), "r");
    memset(card, 0, sizeof *card);
    if (!file)
        return 0;
    while (fgets(line, sizeof line, file)) {
        char *value = strchr(line, '=');
        if (!value)
            continue;
        *value++ = '\0';
        value[strcspn(value, "\r\n")] = '\0';
        if (!strcmp(line, "reader"))
            copy_text(card->reader, value);
        else if (!strcmp(line, "pin"))
            copy_text(card->pin, value);
        else if (!strcmp(line, "mode"))
            copy_text(card->mode, value);
        else if (!strcmp(line, "pkcs11"))
            card->pkcs11 = atoi(value) != 0;
        else if (!strcmp(line, "cache"))
            card->stale = !strcmp(value, "stale");
        else if (!strcmp(line, "container") && card->containers < MAXCONTAINERS)
            copy_text(card->container[card->containers++], value);
    }
    fclose(file);
    return 1;
}

static void write_card(const struct card *card)
{
    FILE *file = fopen(card_path(), "w");
    if (!file)
        return;
    fprintf(file, "reader=%s\npin=%s\n", card->reader, card->pin);
    if (*card->mode)
        fprintf(file, "mode=%s\n", card->mode);
    fprintf(file, "pkcs11=%d\ncache=%s\n", card->pkcs11, card->stale ? "stale" : "clean");
    for (int i = 0; i < card->containers; i++)
        fprintf(file, "container=%s\n", card->container[i]);
    fclose(file);
}

/* Appends the call's name and answer to a non-empty log path, and hands the answer back. */
static int32_t logged(const char *logFilePath, const char *call, int32_t answer)
{
    if (logFilePath && *logFilePath) {
        FILE *log = fopen(logFilePath, "a");
        if (log) {
            fprintf(log, "%s %d\n", call, answer);
            fclose(log);
        }
    }
    return answer;
}

/* Reads the card and checks the reader and PIN: OK, Failed (no card) or E_INVALIDARG. */
static int32_t open_with_pin(struct card *card, const char *readerName, const char *userPin)
{
    if (!read_card(card))
        return FAILED;
    if (!readerName || !userPin || strcmp(readerName, card->reader) || strcmp(userPin, card->pin))
        return E_INVALIDARG;
    return OK;
}

int32_t OTSCard_SwitchEnrollmentMode(const char *mode, const char *logFilePath)
{
    struct card card;
    if (!read_card(&card))
        return logged(logFilePath, __func__, FAILED);
    if (!mode || (strcmp(mode, "AGILE") && strcmp(mode, "COMPATIBILITY")))
        return logged(logFilePath, __func__, E_INVALIDARG);
    copy_text(card.mode, mode);
    write_card(&card);
    return logged(logFilePath, __func__, OK);
}

int32_t OTSCard_GetEnrollmentMode(char **enrollPtr, uint32_t *enrollSz, const char *logFilePath)
{
    struct card card;
    if (!read_card(&card))
        return logged(logFilePath, __func__, FAILED);
    *enrollPtr = strdup(*card.mode ? card.mode : "NOT SET");
    *enrollSz = (uint32_t)strlen(*enrollPtr) + 1;
    return logged(logFilePath, __func__, OK);
}

int32_t OTSCard_FreeStringData(char **stringData)
{
    free(*stringData);
    *stringData = NULL;
    return OK;
}

int32_t OTSCard_SetPKCS11Mode(int32_t enableDisable, const char *logFilePath)
{
    struct card card;
    int32_t previous;
    if (!read_card(&card))
        return logged(logFilePath, __func__, -FAILED);
    previous = card.pkcs11;
    card.pkcs11 = enableDisable != 0;
    write_card(&card);
    return logged(logFilePath, __func__, previous);
}

int32_t OTSCard_GetPKCS11Mode(const char *logFilePath)
{
    struct card card;
    if (!read_card(&card))
        return logged(logFilePath, __func__, -FAILED);
    return logged(logFilePath, __func__, card.pkcs11);
}

int32_t OTSCard_DeleteAllSmartCardContentFromAllApplets(const char *readerName, const char *userPin, const char *logFilePath)
{
    struct card card;
    int32_t rc = open_with_pin(&card, readerName, userPin);
    if (rc == OK) {
        card.containers = 0;
        card.stale = 1;
        write_card(&card);
    }
    return logged(logFilePath, __func__, rc);
}

int32_t OTSCard_ClearMiniDriverCache(const char *readerName, const char *userPin, const char *logFilePath)
{
    struct card card;
    int32_t rc = open_with_pin(&card, readerName, userPin);
    if (rc == OK) {
        card.stale = 0;
        write_card(&card);
    }
    return logged(logFilePath, __func__, rc);
}

int32_t OTSCard_CheckSmartCardContentAndCacheClear(const char *readerName, const char *userPin, const char *logFilePath)
{
    struct card card;
    int32_t rc = open_with_pin(&card, readerName, userPin);
    if (rc != OK)
        return logged(logFilePath, __func__, -rc);
    if (!card.stale)
        return logged(logFilePath, __func__, 0);
    card.stale = 0;
    write_card(&card);
    return logged(logFilePath, __func__, 1);
}

/* advapi32: a provider handle is the position of the next container to enumerate. */
enum { PP_ENUMCONTAINERS = 2, CRYPT_FIRST = 1 };

int32_t CryptAcquireContextA(uintptr_t *phProv, const char *container, const char *provider, uint32_t provType, uint32_t flags)
{
    struct card card;
    char readerContainer[MAXTEXT + 8];
    (void)provider, (void)provType, (void)flags;
    if (!read_card(&card))
        return 0;
    snprintf(readerContainer, sizeof readerContainer, "\\\\.\\%s\\", card.reader);
    if (container && strcmp(container, readerContainer))
        return 0;
    *phProv = (uintptr_t)calloc(1, sizeof(int));
    return 1;
}

int32_t CryptGetProvParam(uintptr_t hProv, uint32_t param, uint8_t *data, uint32_t *dataLen, uint32_t flags)
{
    struct card card;
    int *next = (int *)hProv;
    size_t size;
    if (!next || param != PP_ENUMCONTAINERS || !read_card(&card))
        return 0;
    if (flags & CRYPT_FIRST)
        *next = 0;
    if (*next >= card.containers)
        return 0;
    size = strlen(card.container[*next]) + 1;
    if (!data || size > *dataLen)
        return 0;
    memcpy(data, card.container[(*next)++], size);
    *dataLen = (uint32_t)size;
    return 1;
}

int32_t CryptReleaseContext(uintptr_t hProv, uint32_t flags)
{
    (void)flags;
    free((void *)hProv);
    return 1;
}
