/* Substituto da winspool.drv do Windows, para rodar a Ponte_A3 fora do Windows.
 * Tem as funções de impressão raw que a ImpressaoRaw chama. As impressoras
 * instaladas são os arquivos da pasta indicada pela variável de ambiente
 * PONTE_IMPRESSORAS, cada um com o nome da sua impressora; OpenPrinterA falha
 * para um nome sem arquivo ali, e os bytes de cada documento são acrescentados
 * ao arquivo da sua impressora.
 * Compilação: gcc -shared -fPIC -o libwinspool.Drv.so winspool.Drv.c (o Mono a
 * carrega para DllImport("winspool.Drv")). */
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

typedef struct {
    char caminho[PATH_MAX];
    FILE *documento;
} Impressora;

int OpenPrinterA(const char *nome, Impressora **impressora, void *padrao)
{
    const char *pasta = getenv("PONTE_IMPRESSORAS");
    Impressora *aberta;

    if (pasta == NULL || nome == NULL)
        return 0;
    aberta = calloc(1, sizeof *aberta);
    snprintf(aberta->caminho, sizeof aberta->caminho, "%s/%s", pasta, nome);
    if (access(aberta->caminho, W_OK) != 0) {
        free(aberta);
        return 0;
    }
    *impressora = aberta;
    return 1;
}

/* Responde o número do trabalho, 0 quando o documento não pode ser iniciado. */
int StartDocPrinterA(Impressora *impressora, int nivel, void *documento)
{
    impressora->documento = fopen(impressora->caminho, "ab");
    return impressora->documento != NULL;
}

int StartPagePrinter(Impressora *impressora)
{
    return impressora->documento != NULL;
}

int WritePrinter(Impressora *impressora, const void *bytes, unsigned total, unsigned *escritos)
{
    *escritos = fwrite(bytes, 1, total, impressora->documento);
    return *escritos == total;
}

int EndPagePrinter(Impressora *impressora)
{
    return fflush(impressora->documento) == 0;
}

int EndDocPrinter(Impressora *impressora)
{
    int fechado = fclose(impressora->documento) == 0;
    impressora->documento = NULL;
    return fechado;
}

int ClosePrinter(Impressora *impressora)
{
    free(impressora);
    return 1;
}
