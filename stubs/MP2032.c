/* Substituto da MP2032.dll da Bematech, para rodar a Ponte_A3 fora do Windows.
 * Tem as sete funções que a Impressora chama. A porta da impressora é um
 * caminho desta máquina (a <porta> do config.xml: arquivo ou dispositivo),
 * aberto para acréscimo e nunca criado; nele vão os bytes ESC/POS que a
 * impressora Bematech receberia.
 * Compilação: gcc -shared -fPIC -o libMP2032.so MP2032.c (o Mono a carrega
 * para DllImport("MP2032.dll")). */
#include <fcntl.h>
#include <string.h>
#include <unistd.h>

#define ESC 0x1B
#define GS 0x1D

static int porta = -1;

static int envia(const void *bytes, size_t total)
{
    return porta >= 0 && write(porta, bytes, total) == (ssize_t) total;
}

int ConfiguraModeloImpressora(int modelo)
{
    return modelo >= 0 && modelo <= 8;
}

int IniciaPorta(const char *caminho)
{
    if (porta >= 0)
        close(porta);
    porta = open(caminho, O_WRONLY | O_APPEND);
    return porta >= 0;
}

/* TipoLetra: 1 comprimida (fonte B), 2 normal e 3 elite (fonte A). */
int FormataTX(const char *texto, int tipoLetra, int italico, int sublinhado, int expandido, int enfatizado)
{
    unsigned char modo[] = {
        ESC, 'M', tipoLetra == 1,
        ESC, italico ? '4' : '5',
        ESC, '-', sublinhado != 0,
        GS, '!', expandido ? 0x10 : 0,
        ESC, 'E', enfatizado != 0,
    };
    return envia(modo, sizeof modo) && envia(texto, strlen(texto));
}

int ConfiguraCodigoBarras(int altura, int largura, int posicaoCaracteres, int fonte, int margem)
{
    unsigned char comandos[] = {
        GS, 'h', altura,
        GS, 'w', largura,
        GS, 'H', posicaoCaracteres,
        GS, 'f', fonte,
        GS, 'L', margem % 256, margem / 256,
    };
    return envia(comandos, sizeof comandos);
}

/* QR code modelo 2; codeType, versão e modo de codificação ficam por conta da impressora. */
int ImprimeCodigoQRCODE(int correcaoErro, int tamanhoModulo, int tipo, int versao, int modoCodificacao, const char *dados)
{
    size_t total = strlen(dados) + 3;
    unsigned char modelo[] = { GS, '(', 'k', 4, 0, '1', 'A', '2', 0 };
    unsigned char modulo[] = { GS, '(', 'k', 3, 0, '1', 'C', tamanhoModulo };
    unsigned char correcao[] = { GS, '(', 'k', 3, 0, '1', 'E', '0' + correcaoErro };
    unsigned char guarda[] = { GS, '(', 'k', total % 256, total / 256, '1', 'P', '0' };
    unsigned char imprime[] = { GS, '(', 'k', 3, 0, '1', 'Q', '0' };
    return envia(modelo, sizeof modelo) && envia(modulo, sizeof modulo) && envia(correcao, sizeof correcao)
        && envia(guarda, sizeof guarda) && envia(dados, strlen(dados)) && envia(imprime, sizeof imprime);
}

/* Modo 1: corte total; outro: corte parcial. */
int AcionaGuilhotina(int modo)
{
    unsigned char corte[] = { GS, 'V', modo == 1 ? 0 : 1 };
    return envia(corte, sizeof corte);
}

int FechaPorta(void)
{
    int fechada = porta >= 0 && close(porta) == 0;
    porta = -1;
    return fechada;
}
