/* Stand-in for the Windows print spooler (winspool.drv) on Linux; no part of the agent.
   The printers are the subfolders of $WINSPOOL_DIR; each print job becomes a file in its printer's folder. */
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { uint16_t *nome, *servidor; uint32_t atributos; } Info4;
typedef struct { char pasta[PATH_MAX]; FILE *trabalho; } Impressora;

static const char *raiz(void) { const char *r = getenv("WINSPOOL_DIR"); return r ? r : "."; }

static uint16_t *para16(const unsigned char *s, uint16_t *o)
{
    for (; *s; s++)
        if (*s < 0x80) *o++ = *s;
        else if (*s >= 0xE0) { *o++ = (s[0] & 15) << 12 | (s[1] & 63) << 6 | (s[2] & 63); s += 2; }
        else { *o++ = (s[0] & 31) << 6 | (s[1] & 63); s++; }
    *o++ = 0;
    return o;
}

static void para8(const uint16_t *s, char *o)
{
    for (; *s; s++)
        if (*s < 0x80) *o++ = *s;
        else if (*s < 0x800) { *o++ = 0xC0 | *s >> 6; *o++ = 0x80 | (*s & 63); }
        else { *o++ = 0xE0 | *s >> 12; *o++ = 0x80 | (*s >> 6 & 63); *o++ = 0x80 | (*s & 63); }
    *o = 0;
}

int EnumPrintersW(uint32_t flags, uint16_t *servidor, uint32_t nivel, uint8_t *buf, uint32_t tamanho, uint32_t *precisa, uint32_t *quantos)
{
    char nomes[64][256];
    int n = 0;
    size_t total = 0;
    struct stat st;
    struct dirent *e;
    DIR *d = opendir(raiz());
    while (d && n < 64 && (e = readdir(d)))
        if (e->d_name[0] != '.' && fstatat(dirfd(d), e->d_name, &st, 0) == 0 && S_ISDIR(st.st_mode))
        {
            strcpy(nomes[n], e->d_name);
            total += sizeof(Info4) + 2 * (strlen(nomes[n++]) + 1);
        }
    if (d) closedir(d);
    *precisa = total;
    *quantos = 0;
    if (tamanho < total) { errno = 122; return 0; }
    Info4 *info = (Info4 *)buf;
    uint16_t *s = (uint16_t *)(info + n);
    for (int i = 0; i < n; i++) { info[i] = (Info4){ s, NULL, 0 }; s = para16((unsigned char *)nomes[i], s); }
    *quantos = n;
    return 1;
}

int OpenPrinter(uint16_t *nome, Impressora **h, void *padrao)
{
    char n[PATH_MAX];
    struct stat st;
    para8(nome, n);
    Impressora *p = calloc(1, sizeof *p);
    snprintf(p->pasta, sizeof p->pasta, "%s/%s", raiz(), n);
    if (stat(p->pasta, &st) != 0 || !S_ISDIR(st.st_mode)) { free(p); errno = 1801; return 0; }
    *h = p;
    return 1;
}

int StartDocPrinter(Impressora *h, uint32_t nivel, void *docinfo)
{
    char arquivo[PATH_MAX + 32];
    for (int job = 1; job < 100000; job++)
    {
        snprintf(arquivo, sizeof arquivo, "%s/job%d.prn", h->pasta, job);
        if ((h->trabalho = fopen(arquivo, "wbx"))) return job;
        if (errno != EEXIST) return 0;
    }
    return 0;
}

int WritePrinter(Impressora *h, void *dados, uint32_t n, uint32_t *escritos)
{
    *escritos = fwrite(dados, 1, n, h->trabalho);
    return *escritos == n;
}

int EndDocPrinter(Impressora *h) { int r = h->trabalho && fclose(h->trabalho) == 0; h->trabalho = NULL; return r; }
int StartPagePrinter(Impressora *h) { return 1; }
int EndPagePrinter(Impressora *h) { return 1; }
int ClosePrinter(Impressora *h) { if (h->trabalho) fclose(h->trabalho); free(h); return 1; }
